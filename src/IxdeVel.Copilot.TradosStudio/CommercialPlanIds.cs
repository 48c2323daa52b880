/*
 * Maps free-form plan strings to the canonical plan constants. Exact names are matched first, and
 * a substring fallback then sorts product or bundle identifiers into Team or Pro. NormalizePaid
 * builds on Normalize and narrows every result to one of the two paid plans.
 */
using System;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class CommercialPlanIds
    {
        public const string Free = "Free";
        public const string Trial = "Trial";
        public const string Pro = "Pro";
        public const string Team = "Team";

        // Historical name retained for source compatibility. New code should use Team.
        public const string Enterprise = "Enterprise";

        /// <summary>
        /// Input is trimmed, and null counts as empty. Exact names match case-insensitively, and
        /// "Enterprise" folds into Team. Any other string is checked for substrings, so "
        /// enterprise " gives "Team", "TM-Cleaner-Annual" gives "Team", and "bundle-polish-qa-x"
        /// gives "Pro". Anything unmatched returns an empty string.
        /// </summary>
        public static string Normalize(string value)
        {
            string plan = (value ?? string.Empty).Trim();
            if (string.Equals(plan, Enterprise, StringComparison.OrdinalIgnoreCase)) return Team;
            if (string.Equals(plan, Team, StringComparison.OrdinalIgnoreCase)) return Team;
            if (string.Equals(plan, Pro, StringComparison.OrdinalIgnoreCase)) return Pro;
            if (string.Equals(plan, Trial, StringComparison.OrdinalIgnoreCase)) return Trial;
            if (string.Equals(plan, Free, StringComparison.OrdinalIgnoreCase)) return Free;

            // The Team substrings are tested before the Pro substrings, so "bundle-all-polish"
            // resolves to Team even though it also contains "polish".
            if (plan.IndexOf("tmcleaner", StringComparison.OrdinalIgnoreCase) >= 0
                || plan.IndexOf("tm-cleaner", StringComparison.OrdinalIgnoreCase) >= 0
                || plan.IndexOf("bundle-all", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Team;
            }

            if (plan.IndexOf("polish", StringComparison.OrdinalIgnoreCase) >= 0
                || plan.IndexOf("qa", StringComparison.OrdinalIgnoreCase) >= 0
                || plan.IndexOf("bundle-polish-qa", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Pro;
            }

            return string.Empty;
        }

        /// <summary>
        /// Any result other than Team becomes Pro. That includes the empty string, "Free" and
        /// "Trial".
        /// </summary>
        public static string NormalizePaid(string value)
        {
            return string.Equals(Normalize(value), Team, StringComparison.OrdinalIgnoreCase)
                ? Team
                : Pro;
        }
    }
}
