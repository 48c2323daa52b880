/*
 * Writes the plugin's diagnostic logs to text files in the product app-data folder. Batch messages
 * are collected in a locked in-memory buffer and written in one append, so a run calls
 * BeginBatchLog, then AppendBatchLog as often as needed, then FlushBatchLog. WriteLog stores
 * masked snapshots of request and response text, in which each run of letters or digits is
 * replaced by its kind, length and a short SHA-256 prefix. After each append the file is cut back
 * to its last 2 MB, and the public writing methods swallow file exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class LocalLogger
    {
        private static readonly StringBuilder _batchLogBuffer = new StringBuilder();
        private static readonly object _bufferLock = new object();
        private const int MaxLogCharacters = 2 * 1024 * 1024;
        /// <summary>
        /// Size cap for both log files; once a file exceeds it, only its last MaxLogBytes bytes are
        /// kept.
        /// </summary>
        private const int MaxLogBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Matches runs of two or more letters or digits in any script. Single characters, spaces
        /// and punctuation stay visible, so in "Hello, A1b!" only "Hello" and "A1b" are masked.
        /// </summary>
        private static readonly Regex SensitiveTokenRegex = new Regex(@"[\p{L}\p{N}]{2,}", RegexOptions.Compiled);

        /// <summary>
        /// 清空缓冲区，开始新一轮批量翻译日志记录
        /// </summary>
        public static void BeginBatchLog()
        {
            lock (_bufferLock)
            {
                _batchLogBuffer.Clear();
            }
        }

        /// <summary>
        /// 向内存缓冲区追加一行日志（线程安全，不触碰文件 IO）
        /// </summary>
        public static void AppendBatchLog(string message)
        {
            lock (_bufferLock)
            {
                // The timestamp is taken inside the lock, so entries in the buffer stay in
                // timestamp order even across threads.
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\r\n";
                _batchLogBuffer.Append(line);
            }
        }

        /// <summary>
        /// 将缓冲区内容一次性写入日志文件，保证时间戳顺序始终正确
        /// </summary>
        public static void FlushBatchLog()
        {
            try
            {
                string appDataDir = ProductBranding.GetAppDataDirectory();
                Directory.CreateDirectory(appDataDir);
                string logFile = Path.Combine(appDataDir, "batch_report.txt");

                string content;
                // The content is copied and cleared under one lock, so a message appended during
                // the file write goes to the next flush instead of being lost or written twice.
                lock (_bufferLock)
                {
                    content = _batchLogBuffer.ToString();
                    _batchLogBuffer.Clear();
                }

                // An empty buffer leaves the file untouched.
                if (string.IsNullOrEmpty(content)) return;

                AppendBoundedLogBlock(logFile, content);
            }
            catch { }
        }

        // 保留旧方法作为兼容（虽然不推荐使用）
        [Obsolete("请使用 AppendBatchLog + FlushBatchLog 替代，避免日志时间倒流")]
        public static void WriteBatchLog(string message)
        {
            // Only buffers the message; nothing reaches disk until FlushBatchLog.
            AppendBatchLog(message);
        }

        public static void AppendDebugLog(string message)
        {
            try
            {
                string appDataDir = ProductBranding.GetAppDataDirectory();
                Directory.CreateDirectory(appDataDir);
                string logFile = Path.Combine(appDataDir, "ai_debug_log.txt");
                string content = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\r\n";
                // Unlike WriteLog, this writes the message as given, with no masking.
                File.AppendAllText(logFile, content, System.Text.Encoding.UTF8);
                TrimAppendedLogFile(logFile);
            }
            catch { }
        }

        public static void WriteLog(string mode, string payload, string target, string llmResult)
        {
            try
            {
                string appDataDir = ProductBranding.GetAppDataDirectory();
                Directory.CreateDirectory(appDataDir);
                string logFile = Path.Combine(appDataDir, "ai_debug_log.txt");

                // The payload and the result each go through BuildReviewSafeSnapshot, so only
                // masked text with length and hash reaches the file.
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 模式: {mode}\r\n" +
                                  "【发送请求-复盘摘要】: \r\n" + BuildReviewSafeSnapshot(payload) + "\r\n" +
                                  "【AI返回-复盘摘要】: \r\n" + BuildReviewSafeSnapshot(llmResult) + "\r\n==================================================\r\n\r\n";
                AppendBoundedLogBlock(logFile, logEntry);
            }
            catch { }
        }

        private static void AppendBoundedLogBlock(string logFile, string content)
        {
            if (string.IsNullOrEmpty(logFile) || string.IsNullOrEmpty(content))
            {
                return;
            }

            // The append happens before the trim, so the file can briefly exceed MaxLogBytes.
            File.AppendAllText(logFile, content, Encoding.UTF8);
            TrimAppendedLogFile(logFile);
        }

        private static string TrimLogContent(string content)
        {
            if (string.IsNullOrEmpty(content) || content.Length <= MaxLogCharacters)
            {
                return content ?? string.Empty;
            }

            return content.Substring(0, MaxLogCharacters) + "\r\n[Log trimmed: older entries were removed]\r\n";
        }

        private static string BuildReviewSafeSnapshot(string value)
        {
            string text = value ?? string.Empty;
            // Line endings are unified before hashing, so CRLF and LF versions of the same text
            // give the same hash. The hash covers the full text before truncation, while len
            // reports the original, unnormalized length.
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            string hash = StableHash(normalized);
            // Snapshots keep at most 12000 characters of masked text.
            if (normalized.Length > 12000)
            {
                normalized = normalized.Substring(0, 12000) + "\n[review snapshot truncated]";
            }

            string masked = SensitiveTokenRegex.Replace(normalized, match => BuildOpaqueToken(match.Value));
            return $"len={text.Length}, sha256={hash}\r\n{masked}";
        }

        public static string ToReviewSafeInline(string value, int maxLength = 600)
        {
            string text = value ?? string.Empty;
            // Line breaks become spaces for single-line output. Only the first 12 hex digits of
            // the hash of the full normalized text are shown.
            string normalized = text.Replace("\r", " ").Replace("\n", " ").Trim();
            string hash = StableHash(normalized);
            if (normalized.Length > maxLength)
            {
                normalized = normalized.Substring(0, maxLength) + "...";
            }

            string masked = SensitiveTokenRegex.Replace(normalized, match => BuildOpaqueToken(match.Value));
            return $"len={text.Length}, sha256={hash.Substring(0, 12)}, text={masked}";
        }

        private static string BuildOpaqueToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return token;
            }

            // Checks run in order: any CJK unified ideograph gives zh, all digits give num, digits
            // mixed with letters give alnum, and anything else gives txt. For example, "A1b"
            // becomes "[alnum:3:" plus the first 8 hash characters and "]".
            string kind = token.Any(ch => ch >= '\u4e00' && ch <= '\u9fff') ? "zh" :
                token.All(char.IsDigit) ? "num" :
                token.Any(char.IsDigit) && token.Any(char.IsLetter) ? "alnum" :
                "txt";
            return $"[{kind}:{token.Length}:{StableHash(token).Substring(0, 8)}]";
        }

        private static string StableHash(string text)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                // Produces 64 lowercase hex characters with no dashes.
                return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static void TrimAppendedLogFile(string logFile)
        {
            try
            {
                FileInfo info = new FileInfo(logFile);
                if (!info.Exists || info.Length <= MaxLogBytes)
                {
                    return;
                }

                // Because Length exceeds MaxLogBytes here, this always equals MaxLogBytes; the Min
                // keeps the long-to-int cast in range.
                int tailBytes = (int)Math.Min(MaxLogBytes, info.Length);
                byte[] buffer = new byte[tailBytes];
                // ReadWrite sharing lets the file open even while another handle has it open for
                // writing.
                using (FileStream stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Seek(-tailBytes, SeekOrigin.End);
                    int read = 0;
                    // A single Read can return fewer bytes than requested, so the loop continues
                    // until the buffer is full or the stream ends.
                    while (read < tailBytes)
                    {
                        int current = stream.Read(buffer, read, tailBytes - read);
                        if (current <= 0)
                        {
                            break;
                        }

                        read += current;
                    }

                    if (read < tailBytes)
                    {
                        Array.Resize(ref buffer, read);
                    }
                }

                // The kept tail can begin in the middle of a line or a UTF-8 sequence, and a
                // broken leading sequence decodes as a replacement character. The prepended marker
                // leaves the file slightly over the cap.
                string trimmed = "[Log trimmed: older entries were removed]\r\n" + Encoding.UTF8.GetString(buffer);
                File.WriteAllText(logFile, trimmed, Encoding.UTF8);
            }
            catch { }
        }
    }
}
