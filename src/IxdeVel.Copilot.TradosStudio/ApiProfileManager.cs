using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Named model endpoints (api_profiles.json in the shared data folder) and the project-name
    /// keyword bindings that pick one automatically for a batch run.
    /// </summary>
    public class ApiProfileConfig
    {
        public List<ApiProfile> Profiles { get; set; } = new List<ApiProfile>();
        public List<ApiProfileBindingRule> Bindings { get; set; } = new List<ApiProfileBindingRule>();

        public static ApiProfileConfig CreateEmpty()
        {
            return new ApiProfileConfig();
        }
    }

    public class ApiProfile
    {
        public string ProfileId { get; set; }
        public string Name { get; set; }
        public string BaseUrl { get; set; }
        public string ModelName { get; set; }
        // Left out of the global settings export package (JavaScriptSerializer), which promises no keys.
        [ScriptIgnore, JsonIgnore]
        public string ApiKey { get; set; }
        // api_profiles.json and its export hold the key protected, as every other stored key (dpapi:v1:).
        [ScriptIgnore, JsonProperty("ApiKey")]
        public string ProtectedApiKey { get { return ProtectedSettings.Protect(ApiKey); } set { ApiKey = ProtectedSettings.Unprotect(value); } }
        public int? RequestTimeoutSeconds { get; set; }
        public bool IsEnabled { get; set; } = true;
    }

    public class ApiProfileBindingRule
    {
        public string ProfileId { get; set; }
        public List<string> ProjectKeywords { get; set; } = new List<string>();
        public bool IsEnabled { get; set; } = true;
    }

    public class ApiProfileRuntimeContext
    {
        /// <summary>
        /// Each access builds a new instance, so a caller that sets properties on it does not
        /// change what the next caller gets.
        /// </summary>
        public static ApiProfileRuntimeContext Empty => new ApiProfileRuntimeContext();

        public ApiProfile Profile { get; set; }
        public string Source { get; set; } = StyleGuideSelectionSource.Auto;
        public string MatchedRule { get; set; } = string.Empty;

        public bool HasProfile => Profile != null;
        public string ProfileId => Profile?.ProfileId ?? string.Empty;
        public string ProfileName => Profile?.Name ?? string.Empty;
        /// <summary>
        /// These pass-throughs return empty strings, never null, when there is no profile or the
        /// profile field is null.
        /// </summary>
        public string ApiKey => Profile?.ApiKey ?? string.Empty;
        public string BaseUrl => Profile?.BaseUrl ?? string.Empty;
        public string ModelName => Profile?.ModelName ?? string.Empty;
        /// <summary>
        /// This stays null when there is no profile or no timeout is set.
        /// </summary>
        public int? RequestTimeoutSeconds => Profile?.RequestTimeoutSeconds;
    }

    public static class ApiProfileManager
    {
        public static string ApiProfileConfigPath => ProductBranding.GetAppDataPath("api_profiles.json");

        public static ApiProfileConfig LoadOrInitialize()
        {
            return JsonConfigFile.LoadOrInitialize<ApiProfileConfig>(ApiProfileConfigPath, "[ApiProfile]", NoConfigError, Normalize);
        }

        public static void Save(ApiProfileConfig config)
        {
            JsonConfigFile.Save(config, ApiProfileConfigPath);
        }

        public static ApiProfileConfig Clone(ApiProfileConfig config)
        {
            return JsonConfigFile.Clone(config, Normalize);
        }

        /// <summary>
        /// Upsert by id: imported profiles replace those with the same ProfileId (ignoring case)
        /// and are added otherwise; an imported binding replaces the binding of its profile.
        /// </summary>
        public static ApiProfileConfig MergeIncremental(ApiProfileConfig current, ApiProfileConfig imported)
        {
            // Both lists are rebuilt from Clone results, so the caller's current and imported
            // objects are not edited in place here.
            var merged = Clone(current);
            foreach (var profile in Clone(imported).Profiles)
            {
                int index = merged.Profiles.FindIndex(p => SameId(p.ProfileId, profile.ProfileId));
                // A replaced profile keeps its position in the list; a new one goes to the end.
                if (index >= 0) merged.Profiles[index] = profile;
                else merged.Profiles.Add(profile);
            }
            foreach (var binding in Clone(imported).Bindings)
            {
                // Remove then add moves the binding to the end of the list. Auto resolution takes
                // the first matching binding, so a reimported binding ranks after all the others.
                // Two imported bindings for the same profile leave only the last.
                merged.Bindings.RemoveAll(b => SameId(b.ProfileId, binding.ProfileId));
                merged.Bindings.Add(binding);
            }
            return merged;
        }

        public static bool TryImportFrom(string path, out ApiProfileConfig config, out string error)
        {
            return JsonConfigFile.TryImportFrom(path, NoConfigError, Normalize, out config, out error);
        }

        public static bool TryExportTo(ApiProfileConfig config, string path, out string error)
        {
            return JsonConfigFile.TryExportTo(config, path, out error);
        }

        public static string NormalizeSource(string source)
        {
            return StyleGuideManager.NormalizeSource(source);
        }

        public static int NormalizeTimeout(int timeoutSeconds)
        {
            return CommercialAuthResolver.NormalizeTimeout(timeoutSeconds, 10);
        }

        /// <summary>
        /// Same rules as the style guide: Manual picks the enabled profile with the given id (empty
        /// id = none on purpose); Auto takes the first enabled binding of an enabled profile with a
        /// keyword contained in the project name. clientCode is not used for matching.
        /// </summary>
        public static ApiProfileRuntimeContext ResolveRuntimeContext(ApiProfileConfig config, string projectName, string clientCode, string manualProfileId, string selectionSource)
        {
            // Null and disabled profiles are filtered out before both branches. A manual id or a
            // binding that points at a disabled profile therefore resolves to no profile.
            var profiles = (config?.Profiles ?? new List<ApiProfile>()).Where(p => p != null && p.IsEnabled).ToList();
            string source = NormalizeSource(selectionSource);
            if (source == StyleGuideSelectionSource.Manual)
            {
                // A blank id gives no profile and an empty MatchedRule. Manual mode never falls
                // back to keyword matching.
                var manual = string.IsNullOrWhiteSpace(manualProfileId) ? null : profiles.FirstOrDefault(p => SameId(p.ProfileId, manualProfileId));
                return new ApiProfileRuntimeContext
                {
                    Profile = manual,
                    Source = StyleGuideSelectionSource.Manual,
                    MatchedRule = manual == null ? string.Empty : UiLanguageService.T("Manual Selection", "手动选择")
                };
            }

            // A null project name becomes empty, which no nonblank keyword can match. Auto then
            // returns no profile.
            string name = projectName ?? string.Empty;
            foreach (var rule in (config?.Bindings ?? new List<ApiProfileBindingRule>()).Where(b => b != null && b.IsEnabled))
            {
                var profile = profiles.FirstOrDefault(p => SameId(p.ProfileId, rule.ProfileId));
                // Blank keywords are skipped because IndexOf with an empty string returns 0 and
                // would match every project. Keywords are trimmed and matched case-insensitively
                // as substrings. For example, " legal " matches "ACME_Legal_Batch". Rules are
                // checked in list order and keywords in list order, and the first hit wins.
                string keyword = profile == null ? null : (rule.ProjectKeywords ?? new List<string>())
                    .FirstOrDefault(k => !string.IsNullOrWhiteSpace(k) && name.IndexOf(k.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
                if (keyword != null)
                {
                    return new ApiProfileRuntimeContext
                    {
                        Profile = profile,
                        Source = StyleGuideSelectionSource.Auto,
                        MatchedRule = UiLanguageService.T("Project keyword: ", "项目关键字：") + keyword.Trim()
                    };
                }
            }
            // No match is still reported as Auto, with HasProfile false and an empty MatchedRule.
            return new ApiProfileRuntimeContext { Source = StyleGuideSelectionSource.Auto };
        }

        private static ApiProfileConfig Normalize(ApiProfileConfig config)
        {
            // Only null entries are dropped here. Disabled profiles and bindings are kept so they
            // can still be edited and exported.
            config.Profiles = (config.Profiles ?? new List<ApiProfile>()).Where(p => p != null).ToList();
            config.Bindings = (config.Bindings ?? new List<ApiProfileBindingRule>()).Where(b => b != null).ToList();
            return config;
        }

        private static string NoConfigError => UiLanguageService.T("The file holds no API profile configuration.", "文件中没有 API Profile 配置。");

        private static bool SameId(string a, string b)
        {
            return JsonConfigFile.SameId(a, b);
        }
    }
}
