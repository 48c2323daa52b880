using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Client style guides (style_guides.json in the shared data folder) and the project-name
    /// keyword bindings that pick one automatically for a batch run.
    /// </summary>
    public class StyleGuideConfig
    {
        public List<StyleGuideProfile> Profiles { get; set; } = new List<StyleGuideProfile>();
        public List<StyleGuideBindingRule> Bindings { get; set; } = new List<StyleGuideBindingRule>();

        public static StyleGuideConfig CreateEmpty()
        {
            return new StyleGuideConfig();
        }
    }

    public class StyleGuideProfile
    {
        public string ClientId { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Tone { get; set; }
        public string Locale { get; set; }
        public string Domain { get; set; }
        public List<string> Rules { get; set; } = new List<string>();
        public List<string> DoNot { get; set; } = new List<string>();
        public List<string> Terminology { get; set; } = new List<string>();
        public DateTime UpdatedAt { get; set; }
        public bool IsEnabled { get; set; } = true;
    }

    public class StyleGuideBindingRule
    {
        public string ProfileClientId { get; set; }
        public List<string> ProjectKeywords { get; set; } = new List<string>();
        public bool IsEnabled { get; set; } = true;
    }

    public class StyleGuideRuntimeContext
    {
        /// <summary>
        /// Returns a new instance on every access, so a caller that changes it affects no other
        /// caller.
        /// </summary>
        public static StyleGuideRuntimeContext Empty => new StyleGuideRuntimeContext();

        public StyleGuideProfile Profile { get; set; }
        public string Source { get; set; } = StyleGuideSelectionSource.Auto;
        /// <summary>
        /// "NA" is the same value ComputeShortHash gives for a null profile, so a context without a
        /// profile always shows "NA".
        /// </summary>
        public string Hash { get; set; } = "NA";
        public string Snippet { get; set; } = string.Empty;
        public string MatchedRule { get; set; } = string.Empty;

        public bool HasProfile => Profile != null;
        public string ProfileName => Profile?.Name ?? string.Empty;
        public string ClientId => Profile?.ClientId ?? string.Empty;
        public string Version => Profile?.Version ?? string.Empty;
    }

    public static class StyleGuideManager
    {
        public static string StyleGuideConfigPath => ProductBranding.GetAppDataPath("style_guides.json");

        public static StyleGuideConfig LoadOrInitialize()
        {
            return JsonConfigFile.LoadOrInitialize<StyleGuideConfig>(StyleGuideConfigPath, "[StyleGuide]", NoConfigError, Normalize);
        }

        public static void Save(StyleGuideConfig config)
        {
            JsonConfigFile.Save(config, StyleGuideConfigPath);
        }

        public static StyleGuideConfig Clone(StyleGuideConfig config)
        {
            return JsonConfigFile.Clone(config, Normalize);
        }

        /// <summary>
        /// Upsert by id: imported profiles replace those with the same ClientId (ignoring case)
        /// and are added otherwise; an imported binding replaces the binding of its profile.
        /// </summary>
        public static StyleGuideConfig MergeIncremental(StyleGuideConfig current, StyleGuideConfig imported)
        {
            // Both sides are cloned, so neither the caller's current config nor the imported one
            // is changed, and the merged lists share no objects with them.
            var merged = Clone(current);
            foreach (var profile in Clone(imported).Profiles)
            {
                // FindIndex replaces only the first profile with that id. A second imported
                // profile with the same id replaces the one added just before it, so the last one
                // wins.
                int index = merged.Profiles.FindIndex(p => SameId(p.ClientId, profile.ClientId));
                if (index >= 0) merged.Profiles[index] = profile;
                else merged.Profiles.Add(profile);
            }
            foreach (var binding in Clone(imported).Bindings)
            {
                // Every binding of that profile is removed, duplicates included. After the merge,
                // each profile named by an import has exactly one binding: the last imported one.
                merged.Bindings.RemoveAll(b => SameId(b.ProfileClientId, binding.ProfileClientId));
                merged.Bindings.Add(binding);
            }
            return merged;
        }

        public static bool TryImportFrom(string path, out StyleGuideConfig config, out string error)
        {
            return JsonConfigFile.TryImportFrom(path, NoConfigError, Normalize, out config, out error);
        }

        public static bool TryExportTo(StyleGuideConfig config, string path, out string error)
        {
            return JsonConfigFile.TryExportTo(config, path, out error);
        }

        public static string NormalizeSource(string source)
        {
            // Only "Manual" (trimmed, any case) selects Manual. Null, blank or any other text
            // falls back to Auto.
            return string.Equals((source ?? string.Empty).Trim(), StyleGuideSelectionSource.Manual, StringComparison.OrdinalIgnoreCase)
                ? StyleGuideSelectionSource.Manual
                : StyleGuideSelectionSource.Auto;
        }

        public static string ComputeShortHash(StyleGuideProfile profile)
        {
            if (profile == null) return "NA";
            // Name, UpdatedAt and IsEnabled are not part of the hash, so renaming or disabling a
            // profile keeps its hash. List order does count. A null list hashes like an empty one.
            // Only the joined list text is trimmed, not each item.
            string canonical = string.Join("\n", new[]
            {
                profile.ClientId, profile.Version, profile.Tone, profile.Locale, profile.Domain,
                string.Join("|", profile.Rules ?? new List<string>()),
                string.Join("|", profile.DoNot ?? new List<string>()),
                string.Join("|", profile.Terminology ?? new List<string>())
            }.Select(part => (part ?? string.Empty).Trim()));
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical));
                // The first 4 bytes of the SHA-256 give 8 lowercase hex characters. For example,
                // bytes 1A 2B 3C 4D give "1a2b3c4d".
                return BitConverter.ToString(hash, 0, 4).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Prompt text appended to each batch request. No line may start with "[": the batch
        /// processor drops lines with internal log prefixes such as "[StyleGuide".
        /// </summary>
        public static string BuildCompactSnippet(StyleGuideProfile profile)
        {
            if (profile == null) return string.Empty;
            var sb = new StringBuilder();
            // " v" plus the version is added only when the version is not blank. The header and
            // every following "- " line are written so that none starts with "[".
            sb.AppendLine(UiLanguageService.T("Client style guide: ", "客户风格指南：") + profile.Name + (string.IsNullOrWhiteSpace(profile.Version) ? "" : " v" + profile.Version.Trim()));
            AppendLine(sb, UiLanguageService.T("Tone", "语气"), profile.Tone);
            AppendLine(sb, UiLanguageService.T("Locale", "语言地区"), profile.Locale);
            AppendLine(sb, UiLanguageService.T("Domain", "领域"), profile.Domain);
            AppendList(sb, UiLanguageService.T("Rules", "规则"), profile.Rules);
            AppendList(sb, UiLanguageService.T("Do not", "禁止"), profile.DoNot);
            AppendList(sb, UiLanguageService.T("Terminology", "术语"), profile.Terminology);
            // TrimEnd drops the line break that the last AppendLine leaves.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Manual: the enabled profile with the given ClientId (an empty id means no style guide on
        /// purpose; an unknown id gives no profile and Source stays Manual). Auto: the first enabled
        /// binding of an enabled profile with a keyword contained in the project name.
        /// clientCode is not used for matching (callers pass "").
        /// </summary>
        public static StyleGuideRuntimeContext ResolveRuntimeContext(StyleGuideConfig config, string projectName, string clientCode, string manualClientId, string selectionSource)
        {
            // Disabled profiles are removed before both paths. A manual id or a binding that names
            // a disabled profile therefore gets no profile.
            var profiles = (config?.Profiles ?? new List<StyleGuideProfile>()).Where(p => p != null && p.IsEnabled).ToList();
            string source = NormalizeSource(selectionSource);
            if (source == StyleGuideSelectionSource.Manual)
            {
                var manual = string.IsNullOrWhiteSpace(manualClientId) ? null : profiles.FirstOrDefault(p => SameId(p.ClientId, manualClientId));
                // MatchedRule is empty whenever no profile was found, including an unknown id.
                return Build(manual, StyleGuideSelectionSource.Manual, manual == null ? string.Empty : UiLanguageService.T("Manual Selection", "手动选择"));
            }

            string name = projectName ?? string.Empty;
            // Bindings are tried in list order and the first match wins, so an earlier binding
            // takes priority over a later one with a matching keyword.
            foreach (var rule in (config?.Bindings ?? new List<StyleGuideBindingRule>()).Where(b => b != null && b.IsEnabled))
            {
                var profile = profiles.FirstOrDefault(p => SameId(p.ClientId, rule.ProfileClientId));
                // A keyword matches as a trimmed, case-insensitive substring; blank keywords never
                // match. For example, "legal" matches project "Legal-Batch-07". A binding whose
                // profile is missing or disabled yields no keyword and is skipped.
                string keyword = profile == null ? null : (rule.ProjectKeywords ?? new List<string>())
                    .FirstOrDefault(k => !string.IsNullOrWhiteSpace(k) && name.IndexOf(k.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
                if (keyword != null)
                {
                    return Build(profile, StyleGuideSelectionSource.Auto, UiLanguageService.T("Project keyword: ", "项目关键字：") + keyword.Trim());
                }
            }
            // With no match, Source is Auto, Hash is "NA" and Snippet is empty.
            return Build(null, StyleGuideSelectionSource.Auto, string.Empty);
        }

        private static StyleGuideRuntimeContext Build(StyleGuideProfile profile, string source, string matchedRule)
        {
            return new StyleGuideRuntimeContext
            {
                Profile = profile,
                Source = source,
                Hash = ComputeShortHash(profile),
                Snippet = BuildCompactSnippet(profile),
                MatchedRule = matchedRule
            };
        }

        /// <summary>
        /// Drops null entries from both lists and returns the same instance it was given.
        /// </summary>
        private static StyleGuideConfig Normalize(StyleGuideConfig config)
        {
            config.Profiles = (config.Profiles ?? new List<StyleGuideProfile>()).Where(p => p != null).ToList();
            config.Bindings = (config.Bindings ?? new List<StyleGuideBindingRule>()).Where(b => b != null).ToList();
            return config;
        }

        private static string NoConfigError => UiLanguageService.T("The file holds no style guide configuration.", "文件中没有风格指南配置。");

        private static bool SameId(string a, string b)
        {
            return JsonConfigFile.SameId(a, b);
        }

        private static void AppendLine(StringBuilder sb, string label, string value)
        {
            // A blank value writes no line at all.
            if (!string.IsNullOrWhiteSpace(value)) sb.AppendLine("- " + label + ": " + value.Trim());
        }

        private static void AppendList(StringBuilder sb, string label, List<string> items)
        {
            // Blank items are dropped and the rest trimmed. For example, ["a ", "", "b"] gives "-
            // Rules: a; b". No line is written when every item is blank.
            var values = (items ?? new List<string>()).Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim()).ToList();
            if (values.Count > 0) sb.AppendLine("- " + label + ": " + string.Join("; ", values));
        }
    }
}
