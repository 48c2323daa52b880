/*
 * Decides whether a translation unit's field values, given as a JSON object of name/value pairs,
 * pass every field filter. Matches drops unusable filters and parses the JSON once into a
 * case-insensitive map. Each remaining filter must then pass MatchesOne, which dispatches on the
 * operator and hands date ranges to MatchesDateRange. When no usable filter remains, every unit
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class TmCleanerFieldFilterService
    {
        public bool Matches(string fieldValuesJson, IReadOnlyList<TmCleanerFieldFilter> filters)
        {
            // A null list counts as empty, and filters that are null or have a blank FieldName are
            // ignored rather than rejected.
            var effectiveFilters = (filters ?? new List<TmCleanerFieldFilter>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.FieldName)).ToList();
            if (effectiveFilters.Count == 0)
                return true;
            var map = ParseFieldValues(fieldValuesJson);
            foreach (var filter in effectiveFilters)
            {
                if (!MatchesOne(map, filter))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns an empty map for blank input, malformed JSON or a non-object root, because the
        /// parse error is caught. Non-string tokens are kept as compact JSON with outer quotes
        /// trimmed, so 42 becomes "42" and true becomes "true". When names differ only by case, the
        /// later one wins.
        /// </summary>
        public Dictionary<string, string> ParseFieldValues(string fieldValuesJson)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(fieldValuesJson))
                return map;
            try
            {
                var obj = JObject.Parse(fieldValuesJson);
                foreach (var prop in obj.Properties())
                    map[prop.Name] = prop.Value == null ? string.Empty : prop.Value.Type == JTokenType.String ? (string)prop.Value ?? string.Empty : prop.Value.ToString(Formatting.None).Trim('"');
            }
            catch
            {
            }
            return map;
        }

        /// <summary>
        /// A field missing from the map compares as an empty string. So Equals with an empty
        /// expected value and DoesNotContain with a non-empty one both match absent fields.
        /// Contains with an empty expected value always matches, because IndexOf of "" is 0.
        /// Unknown operators pass.
        /// </summary>
        private static bool MatchesOne(Dictionary<string, string> map, TmCleanerFieldFilter filter)
        {
            var fieldName = filter.FieldName ?? string.Empty;
            map.TryGetValue(fieldName, out var actual);
            actual = actual ?? string.Empty;
            var expected = filter.Value ?? string.Empty;
            switch (filter.Operator)
            {
                case TmCleanerFieldFilterOperator.Equals:
                    return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                case TmCleanerFieldFilterOperator.Contains:
                    return actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case TmCleanerFieldFilterOperator.DoesNotContain:
                    return actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0;
                case TmCleanerFieldFilterOperator.IsEmpty:
                    return string.IsNullOrWhiteSpace(actual);
                case TmCleanerFieldFilterOperator.IsNotEmpty:
                    return !string.IsNullOrWhiteSpace(actual);
                case TmCleanerFieldFilterOperator.DateRange:
                    return MatchesDateRange(actual, filter.Value, filter.EndValue);
                default:
                    return true;
            }
        }

        /// <summary>
        /// The value is tried in the current culture and then the invariant culture, and it fails
        /// if neither parses. A bound that is blank or unparseable is ignored, and both bounds are
        /// inclusive. A date-only end bound parses as midnight, so later times on that day fall
        /// outside.
        /// </summary>
        private static bool MatchesDateRange(string value, string start, string end)
        {
            DateTime actual;
            if (!DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out actual) && !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out actual))
                return false;
            DateTime startValue;
            if (!string.IsNullOrWhiteSpace(start) && DateTime.TryParse(start, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out startValue) && actual < startValue)
                return false;
            DateTime endValue;
            if (!string.IsNullOrWhiteSpace(end) && DateTime.TryParse(end, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out endValue) && actual > endValue)
                return false;
            return true;
        }
    }
}
