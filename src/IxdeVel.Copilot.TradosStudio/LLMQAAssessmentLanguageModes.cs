/*
 * Maps a free-form assessment language setting onto one of three fixed strings by case-insensitive
 * comparison, so "english" becomes "English"; null, blank or unknown values fall back to Chinese.
 */
namespace IxdeVel.Copilot.TradosStudio
{
    public static class LLMQAAssessmentLanguageModes
    {
        public const string Chinese = "Chinese";
        public const string English = "English";
        public const string Custom = "Custom";

        public static string Normalize(string languageMode)
        {
            if (string.Equals(languageMode, English, System.StringComparison.OrdinalIgnoreCase))
            {
                return English;
            }

            if (string.Equals(languageMode, Custom, System.StringComparison.OrdinalIgnoreCase))
            {
                return Custom;
            }

            return Chinese;
        }
    }
}
