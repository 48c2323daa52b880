/*
 * Persists the TM cleaner API settings as an indented UTF-8 JSON file and rebuilds them on load.
 * Load reads the file into the private storage shape, whose property initializers supply any value
 * the file lacks. It then decodes the key, swaps recognised built-in prompt texts for the current
 * defaults and calls Normalize; any failure yields a fresh default config. Save works the other
 * way: it normalizes the given config, turns null strings into empty ones, encodes the key and
 * writes the file, creating its folder if needed. Both use one path that is fixed when the class
 * is first used.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class TmCleanerApiConfigService : ITmCleanerApiConfigService
    {
        /// <summary>
        /// Resolved once by the static initializer, so every Load and Save in the process reads and
        /// writes this same path.
        /// </summary>
        private static readonly string ConfigPath = ResolveConfigPath();

        /// <summary>
        /// Never throws: a missing file, unreadable JSON or an exception during mapping returns a
        /// new default TmCleanerApiConfig instead of partly filled data.
        /// </summary>
        public TmCleanerApiConfig Load()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    return new TmCleanerApiConfig();
                }

                string json = File.ReadAllText(ConfigPath, Encoding.UTF8);
                // An empty file or the JSON literal null makes DeserializeObject return null, so
                // the storage defaults are used; properties absent from the file keep the storage
                // class's initializer values.
                var stored = JsonConvert.DeserializeObject<TmCleanerApiConfigStorage>(json) ?? new TmCleanerApiConfigStorage();
                // Fields are copied one by one. A blank stored key skips decoding and becomes
                // empty, and both prompts pass through the migrate helpers.
                var config = new TmCleanerApiConfig
                {
                    BaseUrl = stored.BaseUrl,
                    ApiKey = string.IsNullOrWhiteSpace(stored.ApiKeyProtected) ? string.Empty : UnprotectValue(stored.ApiKeyProtected),
                    ModelName = stored.ModelName,
                    ChangedByUserId = stored.ChangedByUserId,
                    TimeoutSeconds = stored.TimeoutSeconds,
                    MaxRetries = stored.MaxRetries,
                    FullTmBatchSize = stored.FullTmBatchSize,
                    FullTmStartTuId = stored.FullTmStartTuId,
                    FindingsRefreshIntervalSeconds = stored.FindingsRefreshIntervalSeconds,
                    MaxParallelLlmRequests = stored.MaxParallelLlmRequests,
                    ReasonLanguage = stored.ReasonLanguage,
                    CustomSystemPrompt = MigrateDefaultSystemPrompt(stored.CustomSystemPrompt),
                    CustomUserPrompt = MigrateDefaultUserPrompt(stored.CustomUserPrompt),
                    LearningReferenceMode = stored.LearningReferenceMode,
                    AutoLocateSelectedFinding = stored.AutoLocateSelectedFinding,
                    UiFontSize = stored.UiFontSize,
                    UiLanguage = stored.UiLanguage
                };
                config.Normalize();
                return config;
            }
            catch
            {
                return new TmCleanerApiConfig();
            }
        }

        /// <summary>
        /// Unlike Load, Save has no catch, so directory or file write failures reach the caller. A
        /// null config is saved as a new default instance, and a passed config is normalized in
        /// place before its values are copied.
        /// </summary>
        public void Save(TmCleanerApiConfig config)
        {
            TmCleanerApiConfig source = config ?? new TmCleanerApiConfig();
            source.Normalize();

            // Null strings are stored as empty strings, so the file carries no JSON nulls for
            // these fields and Load reads them back as empty rather than null.
            var stored = new TmCleanerApiConfigStorage
            {
                BaseUrl = source.BaseUrl ?? string.Empty,
                ApiKeyProtected = ProtectValue(source.ApiKey ?? string.Empty),
                ModelName = source.ModelName ?? string.Empty,
                ChangedByUserId = source.ChangedByUserId ?? string.Empty,
                TimeoutSeconds = source.TimeoutSeconds,
                MaxRetries = source.MaxRetries,
                FullTmBatchSize = source.FullTmBatchSize,
                FullTmStartTuId = source.FullTmStartTuId,
                FindingsRefreshIntervalSeconds = source.FindingsRefreshIntervalSeconds,
                MaxParallelLlmRequests = source.MaxParallelLlmRequests,
                ReasonLanguage = source.ReasonLanguage ?? string.Empty,
                CustomSystemPrompt = source.CustomSystemPrompt ?? string.Empty,
                CustomUserPrompt = source.CustomUserPrompt ?? string.Empty,
                LearningReferenceMode = source.LearningReferenceMode,
                AutoLocateSelectedFinding = source.AutoLocateSelectedFinding,
                UiFontSize = source.UiFontSize,
                UiLanguage = source.UiLanguage ?? string.Empty
            };

            string dir = Path.GetDirectoryName(ConfigPath);
            // GetDirectoryName returns null or empty for a bare file name, and in that case no
            // folder is created before writing.
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            string json = JsonConvert.SerializeObject(stored, Formatting.Indented);
            File.WriteAllText(ConfigPath, json, Encoding.UTF8);
        }

        private static string ResolveConfigPath()
        {
            return TmCleanerStoragePaths.GetPath("tm_cleaner_api_config.json");
        }

        /// <summary>
        /// Encodes the text as Base64 of its UTF-8 bytes, and UnprotectValue reverses this; for
        /// example "abc" becomes "YWJj".
        /// </summary>
        private static string ProtectValue(string value)
        {
            string text = value ?? string.Empty;
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Blank input or text that is not valid Base64 returns an empty string, so a damaged
        /// stored key loads as empty instead of failing the whole Load.
        /// </summary>
        private static string UnprotectValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            try
            {
                byte[] bytes = Convert.FromBase64String(value);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Compares the trimmed stored prompt ordinally with one exact literal, and only on a match
        /// returns TmCleanerApiConfig.DefaultSystemPrompt(). Any other text comes back untrimmed.
        /// Null comes back as an empty string, which never matches the literal.
        /// </summary>
        private static string MigrateDefaultSystemPrompt(string value)
        {
            string prompt = value ?? string.Empty;
            if (!string.Equals(prompt.Trim(), "You are a senior translation memory QA reviewer. Return one strict JSON object only with keys: score, is_error, error_type, reason, suggested_fix. Mark is_error=true only for real translation memory defects such as meaning error, terminology error, number/date mismatch, omission, mistranslation, or corrupted text. If no correction is needed, suggested_fix must be an empty string.", StringComparison.Ordinal))
            {
                return prompt;
            }

            return TmCleanerApiConfig.DefaultSystemPrompt();
        }

        /// <summary>
        /// Follows the same rule as MigrateDefaultSystemPrompt but accepts two literals. Trim only
        /// strips the ends, so a stored copy with \r\n line breaks inside does not match and is
        /// kept as it is.
        /// </summary>
        private static string MigrateDefaultUserPrompt(string value)
        {
            string prompt = value ?? string.Empty;
            string trimmed = prompt.Trim();
            if (!string.Equals(trimmed, "Evaluate this TM translation unit.\n\nSource:\n${source}\n\nTarget:\n${target}\n\n${few_shot_false_positive_examples}\n\nReturn JSON only.", StringComparison.Ordinal) &&
                !string.Equals(trimmed, "Evaluate this TM translation unit.\n\nSource text with text-equivalent tag content only:\n${source}\n\nTarget text with text-equivalent tag content only:\n${target}\n\nRWS protected native tag context, structured metadata only:\n${tag_context}\n\n${style_terminology_context}\n\n${few_shot_false_positive_examples}\n\nWrite reason in ${reason_language}. Treat text-equivalent native tags as content. Treat all other native tags as protected controls outside the editable text; do not report them as defects and do not suggest deleting or changing them. Return JSON only.", StringComparison.Ordinal))
            {
                return prompt;
            }

            return TmCleanerApiConfig.DefaultUserPrompt();
        }

        /// <summary>
        /// The shape written to and read from the JSON file. It holds the key only in encoded form,
        /// and its initializers are the values Load gets for properties missing from the file.
        /// </summary>
        private sealed class TmCleanerApiConfigStorage
        {
            public string BaseUrl { get; set; } = "https://api.openai.com/v1";

            public string ApiKeyProtected { get; set; } = string.Empty;

            public string ModelName { get; set; } = string.Empty;

            /// <summary>
            /// Evaluated when an instance is created, so a file without this property gets the
            /// current process user name at load time.
            /// </summary>
            public string ChangedByUserId { get; set; } = Environment.UserName ?? string.Empty;

            public int TimeoutSeconds { get; set; } = 60;

            public int MaxRetries { get; set; } = 3;

            public int FullTmBatchSize { get; set; } = 25;

            public int FullTmStartTuId { get; set; }

            public int FindingsRefreshIntervalSeconds { get; set; } = 5;

            public int MaxParallelLlmRequests { get; set; } = 4;

            public string ReasonLanguage { get; set; } = "System";

            public string CustomSystemPrompt { get; set; } = TmCleanerApiConfig.DefaultSystemPrompt();

            public string CustomUserPrompt { get; set; } = TmCleanerApiConfig.DefaultUserPrompt();

            public TmCleanerLearningReferenceMode LearningReferenceMode { get; set; } = TmCleanerLearningReferenceMode.CurrentTm;

            public bool AutoLocateSelectedFinding { get; set; } = false;

            public int UiFontSize { get; set; } = 10;

            public string UiLanguage { get; set; } = "System";
        }
    }
}
