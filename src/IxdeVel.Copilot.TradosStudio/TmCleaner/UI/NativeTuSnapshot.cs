/*
 * A plain holder of settable strings for one translation unit: a token key, two identifiers,
 * source and target text, and a field-values string.
 */
namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    internal sealed class NativeTuSnapshot
    {
        public string TokenKey { get; set; }
        public string TuId { get; set; }
        public string TuGuid { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string FieldValuesJson { get; set; }
    }
}
