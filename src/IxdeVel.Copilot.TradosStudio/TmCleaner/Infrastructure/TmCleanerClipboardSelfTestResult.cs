/*
 * Plain data holders for a clipboard self-test: the overall status, a failure message and context
 * strings for the run, plus an array of named cases, each holding its expected and actual text and
 * a pass flag.
 */
namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// 剪贴板自检结果模型。
    /// </summary>
    internal sealed class TmCleanerClipboardSelfTestResult
    {
        public string Status { get; set; }

        public string Failure { get; set; }

        public string StudioProcess { get; set; }

        public string PluginVersion { get; set; }

        public string ResultPath { get; set; }

        public TmCleanerClipboardSelfTestCase[] Cases { get; set; }
    }

    internal sealed class TmCleanerClipboardSelfTestCase
    {
        public string Name { get; set; }

        public string Expected { get; set; }

        public string Actual { get; set; }

        public string Failure { get; set; }

        /// <summary>
        /// This flag is set by the caller; nothing here derives it from Expected and Actual.
        /// </summary>
        public bool Passed { get; set; }
    }
}
