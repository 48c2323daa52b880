using System;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// A project file that is missing, unreadable or invalid.
    /// </summary>
    public sealed class TmCleanerProjectFileException : Exception
    {
        public TmCleanerProjectFileException(string message)
            : base(message)
        {
        }

        public TmCleanerProjectFileException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
