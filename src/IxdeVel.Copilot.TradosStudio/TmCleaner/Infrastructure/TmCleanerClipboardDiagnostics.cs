/*
 * Writes an opt-in diagnostic log of clipboard activity, one tab-separated line per event. A
 * single lazily created instance resolves its log file path once, and only if the environment
 * switch is on at that moment. ClipboardSnapshot turns a clipboard text and error into length,
 * hash and preview fields and passes them to Event. Event builds the line and appends it under a
 * process-wide lock. Every failure is swallowed so that logging never interrupts the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// 剪贴板复制诊断日志（仅在设置环境变量 <c>IXDEVEL_TM_CLEANER_CLIPBOARD_DIAG</c> 为 1/true/yes 时启用）。
    /// 用于排查“清理分组复制 TMX 进剪贴板失败”问题：记录文本长度、SHA256、首20字预览、
    /// 剪贴板错误等，便于让用户把日志文件回传。
    /// 日志文件位于 <c>%AppData%\IxdeVel\TM Cleaner\Diagnostics\clipboard-{时间}.log</c>，
    /// 字段值中的换行和制表符会被替换为空格。
    /// </summary>
    internal sealed class TmCleanerClipboardDiagnostics
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Lazy&lt;T&gt; is thread-safe by default, so the constructor runs once, on the first read
        /// of Current. If the switch is off at that moment, _logPath stays null and Event writes
        /// nothing for the rest of the process, even if the variable is set later.
        /// </summary>
        private static readonly Lazy<TmCleanerClipboardDiagnostics> LazyCurrent =
            new Lazy<TmCleanerClipboardDiagnostics>(() => new TmCleanerClipboardDiagnostics());

        private readonly string _logPath;

        private TmCleanerClipboardDiagnostics()
        {
            if (!IsEnabled)
            {
                return;
            }

            try
            {
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrWhiteSpace(baseDir))
                {
                    // An empty ApplicationData path falls back to the temp folder, so the log
                    // still has a location.
                    baseDir = Path.GetTempPath();
                }

                string logDir = Path.Combine(baseDir, "IxdeVel", "TM Cleaner", "Diagnostics");
                Directory.CreateDirectory(logDir);
                // The name is stamped to the second and the instance is a singleton, so each
                // process gets its own file.
                _logPath = Path.Combine(logDir, "clipboard-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".log");
            }
            catch
            {
                // 诊断日志失败时不能影响插件主流程。
                _logPath = string.Empty;
            }
        }

        /// <summary>
        /// 读取环境变量判断诊断日志是否启用。
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                string value = Environment.GetEnvironmentVariable("IXDEVEL_TM_CLEANER_CLIPBOARD_DIAG");
                return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static TmCleanerClipboardDiagnostics Current
        {
            get { return LazyCurrent.Value; }
        }

        public string LogPath
        {
            // Null means logging was disabled at construction, and empty means directory creation
            // failed; callers see an empty string in both cases.
            get { return _logPath ?? string.Empty; }
        }

        /// <summary>
        /// 记录一条剪贴板相关诊断事件（仅在环境变量启用时写入）。
        /// 每个字段以“键=值”形式写入一行，以制表符分隔。
        /// </summary>
        public void Event(string name, IDictionary<string, string> fields)
        {
            // IsEnabled is read again on each call, so clearing the variable stops writes even
            // after a path was resolved.
            if (!IsEnabled || string.IsNullOrWhiteSpace(_logPath))
            {
                return;
            }

            try
            {
                StringBuilder builder = new StringBuilder();
                // The "O" round-trip format writes local time with its UTC offset and fractional
                // seconds.
                builder.Append(DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
                builder.Append('\t');
                builder.Append(name ?? string.Empty);
                if (fields != null)
                {
                    foreach (KeyValuePair<string, string> pair in fields)
                    {
                        builder.Append('\t');
                        builder.Append(pair.Key ?? string.Empty);
                        builder.Append('=');
                        // Values are sanitized so that one event stays on one line and tabs inside
                        // a value cannot add columns.
                        builder.Append(Sanitize(pair.Value));
                    }
                }

                // The lock serializes appends from concurrent callers within this process.
                lock (SyncRoot)
                {
                    // UTF8Encoding(false) writes no byte-order mark, so each append adds only
                    // text.
                    File.AppendAllText(_logPath, builder.ToString() + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch
            {
                // 吞掉诊断异常，避免影响主流程。
            }
        }

        /// <summary>
        /// 记录一次剪贴板读写尝试的快照，便于回查每次重试时的实际剪贴板形态。
        /// </summary>
        public void ClipboardSnapshot(string phase, string clipboardText, string error)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["clipboardLength"] = clipboardText == null ? "-1" : clipboardText.Length.ToString(CultureInfo.InvariantCulture),
                ["clipboardHash"] = HashText(clipboardText),
                ["clipboardPreview"] = SafePreview(clipboardText),
                ["clipboardError"] = error ?? string.Empty,
            };

            // The phase string is used as the event name.
            Event(phase, fields);
        }

        /// <summary>
        /// SHA256，全程十六进制小写。
        /// </summary>
        public static string HashText(string value)
        {
            // A null input gives an empty hash, while an empty string is still hashed.
            if (value == null)
            {
                return string.Empty;
            }

            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(value));
                    // SHA-256 yields 32 bytes, which become 64 hex characters.
                    StringBuilder builder = new StringBuilder(bytes.Length * 2);
                    foreach (byte item in bytes)
                    {
                        builder.Append(item.ToString("x2", CultureInfo.InvariantCulture));
                    }

                    return builder.ToString();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 将换行和制表符替换为空格后截取前 20 个字符。
        /// </summary>
        public static string SafePreview(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            string display = value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            // For example, "ab\r\ncd" becomes "ab  cd" (6 chars) and is returned whole, while a
            // 25-char value keeps its first 20 UTF-16 units.
            if (display.Length > 20)
            {
                return display.Substring(0, 20);
            }

            return display;
        }

        private static string Sanitize(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // This is the same replacement as SafePreview but without truncation, so full field
            // values reach the log.
            return value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        }
    }
}
