/*
 * Resolves target-language names from loosely typed document, project and term objects and decides
 * whether a term entry belongs to the active target language. The active file's language is
 * preferred over the project's first target, and term languages are matched on locale name before
 * plain name. Every member swallows exceptions and falls back to an empty string or false.
 */
using System;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {        /// <summary>
         /// 获取当前文档绑定的真实目标语言显示名。
         /// 避免在多个目标语言项目里误用 TargetLanguages[0]。
         /// </summary>
        private static string GetActiveTargetDisplayName(dynamic document, dynamic projectInfo)
        {
            try
            {
                // A missing link in the chain yields null, and a member the runtime object lacks
                // throws into the empty catch; both fall through to the project fallback.
                string displayName = document?.ActiveFile?.Language?.DisplayName;
                if (!string.IsNullOrWhiteSpace(displayName))
                    return displayName;
            }
            catch
            {
            }

            try
            {
                // Reached only when the file language is blank or unreadable.
                if (projectInfo?.TargetLanguages != null && projectInfo.TargetLanguages.Length > 0)
                    return projectInfo.TargetLanguages[0].DisplayName ?? string.Empty;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// 判断术语条目是否属于当前目标语言。
        /// </summary>
        private static bool IsTermLanguageMatch(dynamic lang, string targetLocaleName, string targetDisplayName)
        {
            try
            {
                string langLocale = GetLocaleName(lang?.Locale);
                // The non-blank check stops an empty locale from matching an empty target locale
                // name.
                if (!string.IsNullOrWhiteSpace(langLocale) &&
                    string.Equals(langLocale, targetLocaleName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
            }

            try
            {
                // This pass also accepts a display-name match, so a Name equal to
                // targetDisplayName counts regardless of case.
                string localeName = Convert.ToString(lang?.Name) ?? string.Empty;
                return string.Equals(localeName, targetLocaleName, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(localeName, targetDisplayName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 统一读取 SDL locale 名称。
        /// </summary>
        private static string GetLocaleName(dynamic locale)
        {
            try
            {
                // The null-coalesce keeps callers' whitespace checks working on a plain string.
                return Convert.ToString(locale?.Name) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
