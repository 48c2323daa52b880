/*
 * Records one token found in a text: its raw form, its normalized value, and its position as a
 * start and a length. Null strings become empty strings, and negative positions become zero.
 */
using System;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    internal sealed class TmCleanerTokenOccurrence
    {
        public TmCleanerTokenOccurrence(string rawText, string normalizedValue, int start, int length)
        {
            RawText = rawText ?? string.Empty;
            NormalizedValue = normalizedValue ?? string.Empty;
            Start = Math.Max(0, start);
            Length = Math.Max(0, length);
        }

        public string RawText { get; private set; }

        public string NormalizedValue { get; private set; }

        public int Start { get; private set; }

        public int Length { get; private set; }
    }
}
