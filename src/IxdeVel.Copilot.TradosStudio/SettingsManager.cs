/*
 * Loads and saves the app settings as JSON in the app-data directory, with a second file,
 * api_config.json, that mirrors the authorization and endpoint fields. Loading reads config.json,
 * unprotects the keys, normalizes modes and applies non-blank api_config.json values. When the
 * stored ConfigVersion differs from a new AppConfig's, loading also replaces built-in-looking
 * prompts with current defaults and saves. Saving writes a protected, normalized copy to
 * config.json, then rewrites the mirror. Read or parse failures fall back to defaults plus the
 * mirror's overrides.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class SettingsManager
    {
        private static readonly string configDir = ProductBranding.GetAppDataDirectory();
        private static readonly string configPath = Path.Combine(configDir, "config.json");
        private static readonly string apiConfigPath = Path.Combine(configDir, "api_config.json");

        public static AppConfig LoadConfig()
        {
            Directory.CreateDirectory(configDir);
            // Serves both as the fallback result and as the source of the current ConfigVersion
            // and default prompts.
            AppConfig freshDefaults = new AppConfig();
            if (File.Exists(configPath))
            {
                try
                {
                    var json = File.ReadAllText(configPath);
                    var config = JsonConvert.DeserializeObject<AppConfig>(json);
                    // DeserializeObject returns null for JSON such as "null"; that case falls
                    // through to the defaults.
                    if (config != null)
                    {
                        config.ApiKey = ProtectedSettings.Unprotect(config.ApiKey);
                        config.LicenseKey = ProtectedSettings.Unprotect(config.LicenseKey);
                        config.AuthMode = CommercialAuthModes.Normalize(config.AuthMode);
                        config.UiLanguage = UiLanguageCodes.Normalize(config.UiLanguage);
                        // The api_config.json values are applied before any save below, so they
                        // override config.json in memory and are kept when the upgrade is saved.
                        ApplyApiConfigOverrides(config);
                        if (config.ConfigVersion != freshDefaults.ConfigVersion)
                        {
                            config.PolishPrompt = UpgradePromptIfSafe(config.PolishPrompt, freshDefaults.PolishPrompt);
                            config.LQAPrompt = UpgradePromptIfSafe(config.LQAPrompt, freshDefaults.LQAPrompt);
                            config.TranslatePrompt = UpgradePromptIfSafe(config.TranslatePrompt, freshDefaults.TranslatePrompt);
                            config.ExplainPrompt = UpgradePromptIfSafe(config.ExplainPrompt, freshDefaults.ExplainPrompt);
                            config.ConfigVersion = freshDefaults.ConfigVersion;
                            // A failed save is ignored; the upgraded values are still returned,
                            // and the stored file may keep the old version, so the upgrade repeats
                            // on the next load.
                            try { SaveConfig(config); } catch { }
                        }
                        return config;
                    }
                }
                catch { }
            }
            // Reached when config.json is missing, unreadable, invalid or null; the overrides
            // still apply, so api_config.json alone can supply keys and endpoint.
            ApplyApiConfigOverrides(freshDefaults);
            return freshDefaults;
        }

        public static void SaveConfig(AppConfig config)
        {
            Directory.CreateDirectory(configDir);
            // A JSON round trip gives a separate copy, so protecting keys here leaves the caller's
            // object unchanged; a null config serializes to null and becomes defaults.
            AppConfig toSave = JsonConvert.DeserializeObject<AppConfig>(JsonConvert.SerializeObject(config)) ?? new AppConfig();
            toSave.AuthMode = CommercialAuthModes.Normalize(toSave.AuthMode);
            toSave.UiLanguage = UiLanguageCodes.Normalize(toSave.UiLanguage);
            toSave.ApiKey = ProtectedSettings.Protect(toSave.ApiKey);
            toSave.LicenseKey = ProtectedSettings.Protect(toSave.LicenseKey);
            // Stored timeouts are kept within 120 to 600, with zero or negatives stored as 120.
            toSave.RequestTimeoutSeconds = CommercialAuthResolver.NormalizeTimeout(toSave.RequestTimeoutSeconds, 120);
            toSave.TokenBudgetStrategy = TokenBudgetStrategies.Normalize(toSave.TokenBudgetStrategy);
            File.WriteAllText(configPath, JsonConvert.SerializeObject(toSave), System.Text.Encoding.UTF8);
            // The mirror is built from the caller's object, whose keys are still unprotected;
            // SaveApiConfigMirror protects them itself.
            SaveApiConfigMirror(config);
        }

        private static void ApplyApiConfigOverrides(AppConfig config)
        {
            // An exception partway through silently stops the remaining overrides, leaving those
            // already applied.
            if (config == null || !File.Exists(apiConfigPath)) return;
            try
            {
                var apiConfig = JsonConvert.DeserializeObject<ApiLocalConfig>(File.ReadAllText(apiConfigPath, System.Text.Encoding.UTF8));
                if (apiConfig == null) return;
                string apiKey = ProtectedSettings.Unprotect(apiConfig.ApiKey);
                string licenseKey = ProtectedSettings.Unprotect(apiConfig.LicenseKey);
                // A present AuthMode replaces the loaded mode even when it normalizes to empty;
                // the string fields below override only when non-blank.
                if (apiConfig.AuthMode != null)
                {
                    config.AuthMode = CommercialAuthModes.Normalize(apiConfig.AuthMode);
                }
                config.UiLanguage = UiLanguageCodes.Normalize(config.UiLanguage);
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    config.ApiKey = apiKey;
                }
                if (!string.IsNullOrWhiteSpace(licenseKey))
                {
                    config.LicenseKey = licenseKey;
                }
                if (!string.IsNullOrWhiteSpace(apiConfig.BaseUrl))
                {
                    config.BaseUrl = apiConfig.BaseUrl;
                    // A base URL containing neither provider substring checked here switches
                    // Provider to Custom, so ResolveByokBaseUrl then uses this URL; otherwise the
                    // current Provider is kept.
                    if (!string.IsNullOrWhiteSpace(config.BaseUrl) && config.BaseUrl.IndexOf("deepseek", StringComparison.OrdinalIgnoreCase) < 0 && config.BaseUrl.IndexOf("openai", StringComparison.OrdinalIgnoreCase) < 0)
                        config.Provider = "Custom";
                }
                if (!string.IsNullOrWhiteSpace(apiConfig.ModelName))
                {
                    config.ModelName = apiConfig.ModelName;
                }
                // A stored timeout, even zero, overrides and is normalized the same way as on
                // save.
                if (apiConfig.RequestTimeoutSeconds.HasValue)
                {
                    config.RequestTimeoutSeconds = CommercialAuthResolver.NormalizeTimeout(apiConfig.RequestTimeoutSeconds.Value, 120);
                }
                if (!string.IsNullOrWhiteSpace(apiConfig.TokenBudgetStrategy))
                {
                    config.TokenBudgetStrategy = TokenBudgetStrategies.Normalize(apiConfig.TokenBudgetStrategy);
                }
            }
            catch { }
        }

        private static void SaveApiConfigMirror(AppConfig config)
        {
            if (config == null) return;
            try
            {
                ApiLocalConfig apiConfig = new ApiLocalConfig();
                // The existing mirror is read first, so any ApiLocalConfig fields not set below
                // keep their stored values.
                if (File.Exists(apiConfigPath))
                {
                    apiConfig = JsonConvert.DeserializeObject<ApiLocalConfig>(File.ReadAllText(apiConfigPath, System.Text.Encoding.UTF8)) ?? new ApiLocalConfig();
                }
                apiConfig.AuthMode = CommercialAuthModes.Normalize(config.AuthMode);
                apiConfig.ApiKey = ProtectedSettings.Protect(config.ApiKey);
                apiConfig.LicenseKey = ProtectedSettings.Protect(config.LicenseKey);
                apiConfig.BaseUrl = config.BaseUrl;
                apiConfig.ModelName = config.ModelName;
                apiConfig.RequestTimeoutSeconds = CommercialAuthResolver.NormalizeTimeout(config.RequestTimeoutSeconds, 120);
                apiConfig.TokenBudgetStrategy = TokenBudgetStrategies.Normalize(config.TokenBudgetStrategy);
                File.WriteAllText(apiConfigPath, JsonConvert.SerializeObject(apiConfig), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Blank values, or ones recognized as an older built-in prompt, get the new default; any
        /// other text counts as user-edited and is kept.
        /// </summary>
        private static string UpgradePromptIfSafe(string currentValue, string freshDefault)
        {
            if (string.IsNullOrWhiteSpace(currentValue)) return freshDefault;
            if (LooksLikeBuiltInPrompt(currentValue.Trim())) return freshDefault;
            return currentValue;
        }

        private static bool LooksLikeBuiltInPrompt(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt)) return true;

            // A prompt containing any of these fragments, ignoring case, counts as built-in.
            string[] oldMarkers = new string[]
            {
                "资深本地化译员", "本地化 LQA", "极简解释助手", "极度克制",
                "大白话解释", "绝对禁止", "绝对指令", "[#TAG", "{TargetLang}"
            };

            // Line breaks are flattened, e.g. "A\r\nB" becomes "A B", so a multi-line copy of an
            // old exact default still matches; either list alone is enough to return true.
            string singleLine = prompt.Replace("\r", string.Empty).Replace("\n", " ").Trim();
            string[] oldExactDefaults = new string[]
            {
                "You are a senior localization linguist. Compare source and current translation, then output the final polished target text only.",
                "You are a senior localization linguist. Translate the source text into accurate and natural target language.",
                "You are a strict localization LQA reviewer. Fix semantic and factual issues, then output the corrected full translation only.",
                "You are a concise explainer. Explain the core meaning of source text in one short sentence."
            };
            foreach (string exact in oldExactDefaults)
            {
                if (string.Equals(singleLine, exact, StringComparison.OrdinalIgnoreCase)) return true;
            }

            foreach (string marker in oldMarkers)
            {
                if (prompt.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
    }
}
