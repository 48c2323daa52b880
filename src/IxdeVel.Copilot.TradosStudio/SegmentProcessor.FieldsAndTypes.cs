/*
 * Holds SegmentProcessor's state: per-instance tag maps and debug messages, plus static caches,
 * flags and a lookup dictionary that every instance shares for the life of the process. Also holds
 * a compiled pattern for spotting serialized SDLXLIFF markup, small carrier types for provider
 * URIs and diff fragments, and an obsolete method that builds fixed sample match strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Sdl.Core.Globalization;
using Sdl.Terminology.TerminologyProvider.Core;
using Sdl.LanguagePlatform.Core;
using Sdl.ProjectAutomation.Core;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        [Obsolete("正式环境严禁使用模拟数据，请使用真实的翻译记忆库搜索功能")]
        private List<string> GetSimulatedTMMatches(string sourceText)
        {
            var results = new List<string>();
            // The checks run in this order and each adds one entry, so the order decides which
            // entries survive the cut to three at the end.
            if (sourceText.Length > 10)
                results.Add("This is a sample sentence -> 这是一个示例句子 (92%)");
            if (sourceText.IndexOf("Hello", StringComparison.OrdinalIgnoreCase) >= 0)
                results.Add("Hello world -> 你好世界 (95%)");
            if (sourceText.IndexOf("Thank you", StringComparison.OrdinalIgnoreCase) >= 0)
                results.Add("Thank you for your cooperation -> 感谢您的合作 (88%)");
            if (sourceText.IndexOf("please", StringComparison.OrdinalIgnoreCase) >= 0)
                results.Add("Please check the document -> 请检查文档 (90%)");
            // This happens only when the text is ten characters or fewer and contains none of the
            // keywords.
            if (results.Count == 0)
            {
                results.Add("Sample text -> 示例文本 (85%)");
                results.Add("Another example -> 另一个例子 (80%)");
            }
            // Example: "Hello, thank you, please" fires four checks, and Take(3) keeps the 92%,
            // Hello and Thank you entries but drops the please one.
            return results.Take(3).ToList();
        }

    // 存储标记的字典
    private Dictionary<string, IAbstractMarkupData> _tagDict = new Dictionary<string, IAbstractMarkupData>();
    // 存储编号映射的字典 (如 {1} -> 101)
    private Dictionary<string, string> _tagIdMap = new Dictionary<string, string>();
    // 计数器
    private int _tagCount = 1;
    
    // 用于调试的消息
    private List<string> _debugMessages = new List<string>();

    // 构造函数
    public SegmentProcessor()
    {
    }

    // 防止递归调用
    private static bool _isProcessing = false;

    // 添加静态字典存储译文与翻译记忆匹配项的关系
    public static Dictionary<string, string> ExplainMemory = new Dictionary<string, string>();
    /// <summary>
    /// Matches an opening or closing tag of the listed elements, written literally or HTML-escaped,
    /// such as "&amp;lt;/mrk" or "&lt; g". The trailing \b stops longer names such as "sources"
    /// from matching.
    /// </summary>
    private static readonly Regex SerializedSdlXliffMarkupRegex = new Regex(
        @"(&lt;|<)\s*/?\s*(mrk|g|x|target|seg-source|source|trans-unit|sdl:seg|sdl:seg-defs)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    
    // 缓存实现
    private class CacheEntry
    {
        public List<string> Results { get; set; }
        public DateTime Timestamp { get; set; }
    }
    
    /// <summary>
    /// Static and concurrent, so all instances and threads share both caches.
    /// </summary>
    private static ConcurrentDictionary<string, CacheEntry> _termbaseCache = new ConcurrentDictionary<string, CacheEntry>();
    private static ConcurrentDictionary<string, CacheEntry> _translationMemoryCache = new ConcurrentDictionary<string, CacheEntry>();
    private static readonly TimeSpan _cacheExpiration = TimeSpan.FromMinutes(5);
    
    private sealed class TranslationProviderUriCandidate
    {
        public string Role { get; set; }
        public Uri Uri { get; set; }
        /// <summary>
        /// Unless a caller clears them, a candidate starts enabled with both kinds of search
        /// switched on.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public bool PerformNormalSearch { get; set; } = true;
        public bool PerformConcordanceSearch { get; set; } = true;
    }

    public class DiffItem
    {
        public DiffType Type;
        public string Text;
    }
    }
}
