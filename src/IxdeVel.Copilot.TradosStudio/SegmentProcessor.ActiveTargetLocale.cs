using Sdl.FileTypeSupport.Framework.BilingualApi;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        /// <summary>
        /// Culture code ("de-DE") of the open file's target language, used for the TM language
        /// pair and compared with termbase locales; falls back to the matching project target
        /// language, then "unknown". Never throws.
        /// </summary>
        private static string GetActiveTargetLocaleName(dynamic document, dynamic projectInfo)
        {
            try
            {
                string code = document?.ActiveFile?.Language?.CultureInfo?.Name;
                if (!string.IsNullOrWhiteSpace(code))
                    return code;
            }
            catch
            {
            }

            try
            {
                string code = TradosLanguageCompat.GetCultureName(ResolveActiveProjectTargetLanguage(document, projectInfo));
                if (!string.IsNullOrWhiteSpace(code))
                    return code;
            }
            catch
            {
            }

            return "unknown";
        }

        /// <summary>
        /// Apply callback of the LQA dialog: the revised text comes as &lt;ins&gt;/&lt;del&gt;
        /// markup with [#TAGn#] placeholders, written as tracked changes.
        /// </summary>
        private void UpdateTargetSegmentText(dynamic document, ISegmentPair segmentPair, string text)
        {
            AppendRevisionToTargetSegment(document, segmentPair, text);
        }
    }
}
