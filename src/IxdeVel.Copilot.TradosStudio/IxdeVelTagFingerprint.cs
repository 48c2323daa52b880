using System;
using System.Collections.Generic;

using System.Linq;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// The ordered inline-code token sequence for one segment.
    /// Two strings satisfy the same placeholder contract exactly when their sequences match.
    /// </summary>
    public sealed class IxdeVelTagFingerprint
    {
        private readonly List<string> _tokens;

        public IxdeVelTagFingerprint(IEnumerable<string> tokens)
        {
            // A null sequence gives an empty fingerprint; the list is copied, so later changes to
            // the source do not affect it.
            _tokens = new List<string>(tokens ?? Enumerable.Empty<string>());
        }

        public IReadOnlyList<string> Tokens => _tokens;

        public bool HasStructuralTags => _tokens.Count > 0;

        public bool SequenceEquals(IxdeVelTagFingerprint other)
        {
            // Ordinal comparison, so tokens differing only in case or culture are unequal; a null
            // other is never equal.
            return other != null && _tokens.SequenceEqual(other._tokens, StringComparer.Ordinal);
        }

        public string Summary(int maxTokens)
        {
            if (_tokens.Count == 0) return "(none)";

            // Shows at least one token even when maxTokens is zero or negative; " ..." marks
            // tokens left out.
            var shown = _tokens.Take(Math.Max(1, maxTokens)).ToList();
            var suffix = _tokens.Count > shown.Count ? " ..." : string.Empty;
            return string.Join(", ", shown) + suffix;
        }
    }
}
