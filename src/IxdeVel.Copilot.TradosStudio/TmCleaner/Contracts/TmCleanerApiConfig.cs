/*
 * Holds the settings for an LLM-backed check of translation memory units: endpoint and key,
 * timeouts and retries, batch size and start unit, parallelism, language choices, prompt templates
 * and UI preferences. The constructor fills defaults, and Normalize repairs a loaded or edited
 * instance in place by clamping numbers into fixed ranges, mapping language aliases to canonical
 * values and restoring blank prompts. The static helpers need no instance. NormalizeBaseUrl is
 * shared by Normalize and TryValidateBaseUrl, and the Resolve methods turn a stored "System"
 * choice into a concrete language from the current UI culture. Normalize never checks the URL
 * scheme, so TryValidateBaseUrl is a separate step.
 */
using System;
using System.Globalization;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts
{
    public sealed class TmCleanerApiConfig
    {
        /// <summary>
        /// These defaults are the same values Normalize falls back to for non-positive numbers (60
        /// s timeout, 3 retries, batch of 25, 5 s refresh, 4 parallel requests, font size 10). A
        /// fresh instance therefore passes through Normalize unchanged, apart from trimming the
        /// user name.
        /// </summary>
        public TmCleanerApiConfig()
        {
            BaseUrl = "https://api.openai.com/v1";
            ApiKey = string.Empty;
            ModelName = string.Empty;
            ChangedByUserId = Environment.UserName ?? string.Empty;
            TimeoutSeconds = 60;
            MaxRetries = 3;
            FullTmBatchSize = 25;
            FullTmStartTuId = 0;
            FindingsRefreshIntervalSeconds = 5;
            MaxParallelLlmRequests = 4;
            ReasonLanguage = "System";
            // The prompts come from the same default methods that Normalize uses to restore them
            // when blank.
            CustomSystemPrompt = DefaultSystemPrompt();
            CustomUserPrompt = DefaultUserPrompt();
            LearningReferenceMode = TmCleanerLearningReferenceMode.CurrentTm;
            AutoLocateSelectedFinding = false;
            UiFontSize = 10;
            UiLanguage = "System";
        }

        public string BaseUrl { get; set; }
        public string ApiKey { get; set; }
        public string ModelName { get; set; }
        public string ChangedByUserId { get; set; }
        public int TimeoutSeconds { get; set; }
        public int MaxRetries { get; set; }
        public int FullTmBatchSize { get; set; }
        public int FullTmStartTuId { get; set; }
        public int FindingsRefreshIntervalSeconds { get; set; }
        public int MaxParallelLlmRequests { get; set; }
        public string ReasonLanguage { get; set; }
        public string CustomSystemPrompt { get; set; }
        public string CustomUserPrompt { get; set; }
        public TmCleanerLearningReferenceMode LearningReferenceMode { get; set; }
        public bool AutoLocateSelectedFinding { get; set; }
        public int UiFontSize { get; set; }
        public string UiLanguage { get; set; }

        /// <summary>
        /// Mutates this instance and returns nothing, so call it after loading or editing and
        /// before the values are used. A zero or negative number is first swapped for its default
        /// and then clamped, while a positive number outside the range is clamped to the nearest
        /// bound.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(BaseUrl))
            {
                BaseUrl = "https://api.openai.com/v1";
            }
            else
            {
                BaseUrl = NormalizeBaseUrl(BaseUrl);
            }

            ApiKey = ApiKey ?? string.Empty;
            ModelName = ModelName ?? string.Empty;
            // A blank or whitespace-only user id falls back to the operating system user name; any
            // other value is kept, trimmed.
            ChangedByUserId = string.IsNullOrWhiteSpace(ChangedByUserId)
                ? (Environment.UserName ?? string.Empty)
                : ChangedByUserId.Trim();
            // Examples: 0 becomes 60, 5 is raised to 10, and 900 is cut to 600.
            TimeoutSeconds = Math.Max(10, Math.Min(600, TimeoutSeconds <= 0 ? 60 : TimeoutSeconds));
            // Only a negative value falls back to 3, so 0 stays 0 and means no retries; 15 is cut
            // to 10.
            MaxRetries = Math.Max(0, Math.Min(10, MaxRetries < 0 ? 3 : MaxRetries));
            // 0 becomes 25 and 250 is cut to 100, so a batch always holds between 1 and 100 units.
            FullTmBatchSize = Math.Max(1, Math.Min(100, FullTmBatchSize <= 0 ? 25 : FullTmBatchSize));
            // A negative start id is raised to 0; there is no upper bound.
            FullTmStartTuId = Math.Max(0, FullTmStartTuId);
            FindingsRefreshIntervalSeconds = Math.Max(1, Math.Min(600, FindingsRefreshIntervalSeconds <= 0 ? 5 : FindingsRefreshIntervalSeconds));
            // 0 becomes 4 and 32 is cut to 16.
            MaxParallelLlmRequests = Math.Max(1, Math.Min(16, MaxParallelLlmRequests <= 0 ? 4 : MaxParallelLlmRequests));
            // An unknown reason language is kept as typed, whereas an unknown UI language
            // collapses to "System"; see the two helpers below.
            ReasonLanguage = NormalizeReasonLanguage(ReasonLanguage);
            UiLanguage = NormalizeUiLanguage(UiLanguage);
            // 0 becomes 10, 6 is raised to 8, and 30 is cut to 24.
            UiFontSize = Math.Max(8, Math.Min(24, UiFontSize <= 0 ? 10 : UiFontSize));
            // Only a null, empty or whitespace-only prompt is replaced; any other custom text is
            // kept exactly as it is.
            if (string.IsNullOrWhiteSpace(CustomSystemPrompt))
            {
                CustomSystemPrompt = DefaultSystemPrompt();
            }
            if (string.IsNullOrWhiteSpace(CustomUserPrompt))
            {
                CustomUserPrompt = DefaultUserPrompt();
            }
            // Enum.IsDefined catches integer values cast into the enum, for example from stored
            // data, that match no named member.
            if (!Enum.IsDefined(typeof(TmCleanerLearningReferenceMode), LearningReferenceMode))
            {
                LearningReferenceMode = TmCleanerLearningReferenceMode.CurrentTm;
            }
        }

        public bool TryValidateBaseUrl(out string message)
        {
            message = string.Empty;
            Uri endpoint;
            if (!Uri.TryCreate(NormalizeBaseUrl(BaseUrl), UriKind.Absolute, out endpoint))
            {
                message = "Base URL 无效。请填写完整地址，例如 https://api.openai.com/v1 或 https://dashscope.aliyuncs.com/compatible-mode/v1。";
                return false;
            }

            if (!string.Equals(endpoint.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                message = "Base URL 只支持 http 或 https。当前填写的是 " + endpoint.Scheme + "://，请改成 https://... 或 http://...。";
                return false;
            }

            return true;
        }

        public static string NormalizeBaseUrl(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return "https://api.openai.com/v1";
            }

            if (normalized.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                normalized = "https://" + normalized;
            }

            return normalized.TrimEnd('/');
        }

        /// <summary>
        /// Matches aliases without regard to case. Blank, "Auto", "System" and a Chinese alias map
        /// to "System". "English", "en" and "en-US" map to "English". "Chinese", "zh", "zh-CN" and
        /// the Chinese label map to that Chinese label. Any other text is returned trimmed, so a
        /// value such as "Japanese" is kept as a free-form reason language.
        /// </summary>
        public static string NormalizeReasonLanguage(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0 ||
                string.Equals(normalized, "Auto", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "System", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "系统语言", StringComparison.OrdinalIgnoreCase))
            {
                return "System";
            }

            if (string.Equals(normalized, "English", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "en", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "en-US", StringComparison.OrdinalIgnoreCase))
            {
                return "English";
            }

            if (string.Equals(normalized, "中文", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Chinese", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "zh", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "zh-CN", StringComparison.OrdinalIgnoreCase))
            {
                return "中文";
            }

            return normalized;
        }

        /// <summary>
        /// Returns culture names ("zh-CN", "en-US") rather than the display labels the
        /// reason-language helper returns. The only possible results are "System", "zh-CN" and
        /// "en-US", so an unrecognized value such as "fr" yields "System".
        /// </summary>
        public static string NormalizeUiLanguage(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0 ||
                string.Equals(normalized, "Auto", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "System", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "系统语言", StringComparison.OrdinalIgnoreCase))
            {
                return "System";
            }

            if (string.Equals(normalized, "中文", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Chinese", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "zh", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "zh-CN", StringComparison.OrdinalIgnoreCase))
            {
                return "zh-CN";
            }

            if (string.Equals(normalized, "English", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "en", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "en-US", StringComparison.OrdinalIgnoreCase))
            {
                return "en-US";
            }

            return "System";
        }

        /// <summary>
        /// Only "System" is resolved; an explicit language passes through. Example: "System" gives
        /// the Chinese label under a zh-TW UI culture and "English" under de-DE.
        /// </summary>
        public static string ResolveEffectiveReasonLanguage(string value)
        {
            var normalized = NormalizeReasonLanguage(value);
            if (!string.Equals(normalized, "System", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            return IsCurrentCultureChinese() ? "中文" : "English";
        }

        /// <summary>
        /// Because the UI normalizer yields only "System", "zh-CN" or "en-US", this method always
        /// returns "zh-CN" or "en-US".
        /// </summary>
        public static string ResolveEffectiveUiLanguage(string value)
        {
            var normalized = NormalizeUiLanguage(value);
            if (!string.Equals(normalized, "System", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            return IsCurrentCultureChinese() ? "zh-CN" : "en-US";
        }

        /// <summary>
        /// Aliases such as "zh" or "zh-CN" count as Chinese because the value is normalized before
        /// it is compared, and "System" counts when the UI culture is Chinese.
        /// </summary>
        public static bool IsChineseReasonLanguage(string value)
        {
            return string.Equals(ResolveEffectiveReasonLanguage(value), "中文", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks both the culture name prefix and the two-letter ISO code, so zh-CN, zh-TW and
        /// zh-Hant all count. A null culture yields empty strings and false.
        /// </summary>
        private static bool IsCurrentCultureChinese()
        {
            var culture = CultureInfo.CurrentUICulture;
            var name = culture == null ? string.Empty : culture.Name;
            var twoLetter = culture == null ? string.Empty : culture.TwoLetterISOLanguageName;
            return name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(twoLetter, "zh", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Asks the model for a single strict JSON object with five named keys. It also tells the
        /// model to treat protected native tags as controls rather than defects and to keep tag
        /// markup out of its answer, and it requires the corrected-target key to be an empty string
        /// when nothing needs changing.
        /// </summary>
        public static string DefaultSystemPrompt()
        {
            return "You are a senior translation memory QA reviewer. Return one strict JSON object only with keys: " +
                   "score, is_error, error_type, reason, suggested_fix. Mark is_error=true only for real translation " +
                   "memory defects such as meaning error, terminology error, number/date mismatch, omission, mistranslation, " +
                   "terminology policy violation, style-guide violation, or corrupted text. RWS native tags are protected controls, not literal source or target characters. " +
                   "Text-equivalent native tags are semantic content and must be considered through their textEquivalent values. " +
                   "Formatting/structural/protected native tags are not defects by themselves. Never recommend deleting, adding, moving, exposing, " +
                   "or converting native tags. Do not mention raw native tag markup in reason or suggested_fix. suggested_fix must be corrected target text only, " +
                   "with no tag markup or tag placeholders. If no correction is needed, suggested_fix must be an empty string.";
        }

        /// <summary>
        /// A template with ${...} placeholders for source and target language, source, target, tag
        /// context, style and terminology context, few-shot examples and reason language. This
        /// method leaves them as literal text and does no substitution.
        /// </summary>
        public static string DefaultUserPrompt()
        {
            return "Evaluate this TM translation unit.\n\nTM language direction:\nSource language: ${source_language}\nTarget language: ${target_language}\n\nImportant: evaluate the target strictly as ${target_language}, not as a guessed or neighboring language. Do not report issues merely because the target resembles another language.\n\nSource text with text-equivalent tag content only:\n${source}\n\nTarget text with text-equivalent tag content only:\n${target}\n\nRWS protected native tag context, structured metadata only:\n${tag_context}\n\n${style_terminology_context}\n\n${few_shot_false_positive_examples}\n\nWrite reason in ${reason_language}. Treat text-equivalent native tags as content. Treat all other native tags as protected controls outside the editable text; do not report them as defects and do not suggest deleting or changing them. Return JSON only.";
        }
    }
}
