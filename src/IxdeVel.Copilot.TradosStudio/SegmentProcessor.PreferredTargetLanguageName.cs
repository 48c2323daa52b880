
/*
 * Picks a display name for the current target language by trying several sources in turn and
 * returning the first non-blank result, or "unknown" when every source fails.
 */
namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        private static string GetPreferredTargetLanguageName(dynamic document, dynamic projectInfo)
        {
            // Errors from the dynamic member access are swallowed on purpose, so that a missing
            // ActiveFile or Language falls through to the next source instead of aborting.
            try
            {
                string activeTargetName = TradosLanguageCompat.GetPreferredLanguageName(document?.ActiveFile?.Language, string.Empty);
                if (!string.IsNullOrWhiteSpace(activeTargetName)) return activeTargetName;
            }
            catch { }

            try
            {
                string activeFileTarget = TradosLanguageCompat.GetPreferredLanguageName(document?.ActiveFile?.Language, string.Empty);
                if (!string.IsNullOrWhiteSpace(activeFileTarget)) return activeFileTarget;
            }
            catch { }

            string displayName = GetActiveTargetDisplayName(document, projectInfo);
            if (!string.IsNullOrWhiteSpace(displayName)) return displayName;

            try
            {
                // For the resolved project target language, the preferred name is tried before the
                // culture name.
                dynamic active = ResolveActiveProjectTargetLanguage(document, projectInfo);
                string preferred = TradosLanguageCompat.GetPreferredLanguageName(active, string.Empty);
                if (!string.IsNullOrWhiteSpace(preferred)) return preferred;
                string culture = TradosLanguageCompat.GetCultureName(active);
                if (!string.IsNullOrWhiteSpace(culture)) return culture;
            }
            catch { }

            // Reached only when every lookup returned blank or threw.
            return "unknown";
        }
    }
}
