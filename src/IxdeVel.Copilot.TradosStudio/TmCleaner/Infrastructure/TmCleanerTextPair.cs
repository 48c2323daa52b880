/*
 * Holds a Chinese and an English text pair. Null arguments become empty strings, and both values
 * stay fixed after construction.
 */
namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class TmCleanerTextPair
    {
        public TmCleanerTextPair(string zhCn, string enUs)
        {
            ZhCn = zhCn ?? string.Empty;
            EnUs = enUs ?? string.Empty;
        }

        public string ZhCn { get; private set; }

        public string EnUs { get; private set; }
    }
}
