/*
 * Looks up translation units directly in the SQLite database of a file-based translation memory,
 * opened read-only. It can find an exact source/target match or a duplicate of a given unit,
 * resolve a unit id to a token and its 1-based position, and count units. The public path-based
 * methods check the path, open a connection for a single query and dispose it afterwards. The
 * session class keeps one connection and command open for repeated lookups, and the internal
 * command-based methods serve both. Text matching first compares the stored segment columns
 * directly, then falls back to a LIKE prefilter followed by parsing each candidate's segment XML.
 * SQLite and parsing errors are caught and reported as false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Sdl.LanguagePlatform.TranslationMemory;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    internal static class TmCleanerFileBasedTmDuplicateLookup
    {
        /// <summary>
        /// Caps the rows the LIKE prefilter in the XML fallback reads. Only the first 5000
        /// candidates are checked against the full text, so a true match beyond them is not seen.
        /// </summary>
        private const int MaxExactMatchCandidateRows = 5000;
        /// <summary>
        /// Matches numbered tag markers such as "&lt;1&gt;", "&lt;/12&gt;", "&lt;3/&gt;" or "&lt; 2
        /// &gt;". The number must start with 1-9 and be followed by whitespace, '/' or '&gt;', so
        /// "&lt;0&gt;", "&lt;br&gt;" and "&lt;10a&gt;" do not match. These are the marker shapes
        /// BuildTagMarker writes when anchors are positive integers.
        /// </summary>
        private static readonly Regex TradosTagMarkerRegex = new Regex(
            @"<\s*/?\s*[1-9]\d*(?=\s|/|>)[^>]*>",
            RegexOptions.Compiled);

        /// <summary>
        /// Finds a unit other than currentToken with the same source and target text. A null token
        /// returns false before the file is touched, because the exclusion needs its id.
        /// </summary>
        public static bool TryFindExactDuplicate(
            string tmPath,
            PersistentObjectToken currentToken,
            string sourceText,
            string targetText,
            out PersistentObjectToken duplicateToken)
        {
            duplicateToken = null;
            if (currentToken == null)
            {
                return false;
            }

            return TryFindExactMatch(
                tmPath,
                currentToken,
                true,
                sourceText,
                targetText,
                out duplicateToken);
        }

        /// <summary>
        /// On success the caller owns the session and must dispose it. A blank or missing path
        /// makes OpenReadOnlyConnection return null, which gives false here. Open errors land in
        /// the outer catch, which also returns false.
        /// </summary>
        public static bool TryOpenSession(
            string tmPath,
            out TmCleanerFileBasedTmDuplicateLookupSession session)
        {
            session = null;
            try
            {
                SQLiteConnection connection = OpenReadOnlyConnection(tmPath);
                if (connection == null)
                {
                    return false;
                }

                // If the session constructor throws, the connection is disposed before the
                // rethrow, so the outer catch returns false without leaving the file open.
                try
                {
                    session = new TmCleanerFileBasedTmDuplicateLookupSession(connection);
                    return true;
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }
            }
            catch
            {
                session = null;
                return false;
            }
        }

        /// <summary>
        /// Like TryFindExactDuplicate but excludes nothing, so the first valid unit with matching
        /// text is returned.
        /// </summary>
        public static bool TryFindExactMatch(
            string tmPath,
            string sourceText,
            string targetText,
            out PersistentObjectToken token)
        {
            return TryFindExactMatch(
                tmPath,
                null,
                false,
                sourceText,
                targetText,
                out token);
        }

        /// <summary>
        /// Opens and closes a connection on every call. For many lookups against one file, a
        /// session from TryOpenSession reuses one connection.
        /// </summary>
        public static bool TryFindTokenByTuId(
            string tmPath,
            int tuId,
            out PersistentObjectToken token)
        {
            token = null;
            // These checks repeat those in OpenReadOnlyConnection. Common bad input therefore
            // returns false without building a connection or relying on the catch.
            if (tuId <= 0 ||
                string.IsNullOrWhiteSpace(tmPath) ||
                !File.Exists(tmPath.Trim()))
            {
                return false;
            }

            try
            {
                using (SQLiteConnection connection = OpenReadOnlyConnection(tmPath))
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    return TryFindTokenByTuId(command, tuId, out token);
                }
            }
            catch
            {
                token = null;
                return false;
            }
        }

        /// <summary>
        /// The ordinal is the unit's 1-based position in ascending id order, not its id. With ids
        /// 3, 7 and 9, tuId 7 gives ordinal 2.
        /// </summary>
        public static bool TryResolveOrdinalByTuId(
            string tmPath,
            int tuId,
            out PersistentObjectToken token,
            out int ordinal)
        {
            token = null;
            ordinal = 0;
            if (tuId <= 0 ||
                string.IsNullOrWhiteSpace(tmPath) ||
                !File.Exists(tmPath.Trim()))
            {
                return false;
            }

            try
            {
                using (SQLiteConnection connection = OpenReadOnlyConnection(tmPath))
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    return TryResolveOrdinalByTuId(command, tuId, out token, out ordinal);
                }
            }
            catch
            {
                token = null;
                ordinal = 0;
                return false;
            }
        }

        /// <summary>
        /// Works on a caller-supplied command, so it can run on a session's shared command. Returns
        /// false when no unit has exactly this id.
        /// </summary>
        internal static bool TryResolveOrdinalByTuId(
            SQLiteCommand command,
            int tuId,
            out PersistentObjectToken token,
            out int ordinal)
        {
            token = null;
            ordinal = 0;
            if (command == null || tuId <= 0)
            {
                return false;
            }

            try
            {
                // The command may be shared by a session. Clearing keeps parameters bound by an
                // earlier lookup from carrying over into this query.
                command.Parameters.Clear();
                // The subquery counts every unit with id <= @id, which gives the position. @id
                // appears twice but is bound once, because SQLite binds named parameters by name.
                command.CommandText =
                    "SELECT id, guid, " +
                    "(SELECT COUNT(1) FROM translation_units WHERE id <= @id) AS ordinal " +
                    "FROM translation_units WHERE id = @id LIMIT 1;";
                command.Parameters.AddWithValue("@id", tuId);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int id = Convert.ToInt32(
                            reader["id"],
                            CultureInfo.InvariantCulture);
                        Guid guid = ReadGuid(reader["guid"]);
                        int discoveredOrdinal = Convert.ToInt32(
                            reader["ordinal"],
                            CultureInfo.InvariantCulture);
                        // LIMIT 1 yields at most one row, so a row with a non-positive id, an
                        // unreadable guid or a zero ordinal makes the lookup return false.
                        if (id <= 0 || guid == Guid.Empty || discoveredOrdinal <= 0)
                        {
                            continue;
                        }

                        token = new PersistentObjectToken(id, guid);
                        ordinal = discoveredOrdinal;
                        return true;
                    }
                }
            }
            catch
            {
                token = null;
                ordinal = 0;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Counts units with id &gt;= startTuId. A startTuId of zero or less counts the whole
        /// table. With ids 3, 7 and 9, a start of 7 gives 2. The start id need not exist.
        /// </summary>
        public static bool TryCountTranslationUnitsFromTuId(
            string tmPath,
            int startTuId,
            out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(tmPath) ||
                !File.Exists(tmPath.Trim()))
            {
                return false;
            }

            try
            {
                // Uses the same connection settings as OpenReadOnlyConnection, built inline.
                SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder
                {
                    DataSource = tmPath.Trim(),
                    ReadOnly = true,
                    FailIfMissing = true,
                    JournalMode = SQLiteJournalModeEnum.Off,
                    Pooling = false
                };
                builder["Query Only"] = true;

                using (SQLiteConnection connection = new SQLiteConnection(builder.ToString()))
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = startTuId > 0
                        ? "SELECT COUNT(1) FROM translation_units WHERE id >= @start_id;"
                        : "SELECT COUNT(1) FROM translation_units;";
                    if (startTuId > 0)
                    {
                        command.Parameters.AddWithValue("@start_id", startTuId);
                    }

                    // COUNT comes back as a 64-bit value. A total above int range makes
                    // Convert.ToInt32 throw, and the catch then returns false with count 0.
                    count = Convert.ToInt32(
                        command.ExecuteScalar(),
                        CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch
            {
                count = 0;
                return false;
            }
        }

        /// <summary>
        /// Rejects a blank path, a missing file or a blank source or target before any connection
        /// is opened, then runs the command-based search on a connection that lives for this one
        /// call.
        /// </summary>
        private static bool TryFindExactMatch(
            string tmPath,
            PersistentObjectToken currentToken,
            bool excludeCurrent,
            string sourceText,
            string targetText,
            out PersistentObjectToken token)
        {
            token = null;
            if (string.IsNullOrWhiteSpace(tmPath) ||
                !File.Exists(tmPath.Trim()) ||
                string.IsNullOrWhiteSpace(sourceText) ||
                string.IsNullOrWhiteSpace(targetText))
            {
                return false;
            }

            try
            {
                using (SQLiteConnection connection = OpenReadOnlyConnection(tmPath))
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    return TryFindExactMatch(
                        command,
                        currentToken,
                        excludeCurrent,
                        sourceText,
                        targetText,
                        out token);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shared by the path-based wrapper and the session. The raw column comparison runs first
        /// because it is a single equality query. The XML fallback only runs when that finds
        /// nothing.
        /// </summary>
        internal static bool TryFindExactMatch(
            SQLiteCommand command,
            PersistentObjectToken currentToken,
            bool excludeCurrent,
            string sourceText,
            string targetText,
            out PersistentObjectToken token)
        {
            token = null;
            if (command == null ||
                string.IsNullOrWhiteSpace(sourceText) ||
                string.IsNullOrWhiteSpace(targetText))
            {
                return false;
            }

            try
            {
                // Both steps reuse one command, and each clears its parameters and replaces the
                // command text before executing.
                if (TryFindRawSegmentMatch(
                    command,
                    currentToken,
                    excludeCurrent,
                    sourceText,
                    targetText,
                    out token))
                {
                    return true;
                }

                return TryFindXmlSegmentTextMatch(
                    command,
                    currentToken,
                    excludeCurrent,
                    sourceText,
                    targetText,
                    out token);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches only when the stored source_segment and target_segment strings equal the given
        /// texts exactly, as SQL = on the raw column values.
        /// </summary>
        private static bool TryFindRawSegmentMatch(
            SQLiteCommand command,
            PersistentObjectToken currentToken,
            bool excludeCurrent,
            string sourceText,
            string targetText,
            out PersistentObjectToken token)
        {
            token = null;
            command.Parameters.Clear();
            // The id exclusion is added only when excludeCurrent is set. The callers that set it
            // first make sure currentToken is not null, so @current_id gets bound.
            command.CommandText =
                "SELECT id, guid FROM translation_units " +
                "WHERE source_segment = @source AND target_segment = @target " +
                (excludeCurrent ? "AND id <> @current_id " : string.Empty) +
                "LIMIT 1;";
            command.Parameters.AddWithValue("@source", sourceText ?? string.Empty);
            command.Parameters.AddWithValue("@target", targetText ?? string.Empty);
            if (excludeCurrent && currentToken != null)
            {
                command.Parameters.AddWithValue("@current_id", currentToken.Id);
            }

            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                // With LIMIT 1, the loop sees at most one row. A skipped row ends the search with
                // false rather than moving on to another candidate.
                while (reader.Read())
                {
                    int id = Convert.ToInt32(
                        reader["id"],
                        CultureInfo.InvariantCulture);
                    Guid guid = ReadGuid(reader["guid"]);
                    if (id <= 0 || guid == Guid.Empty)
                    {
                        continue;
                    }

                    if (excludeCurrent &&
                        currentToken != null &&
                        id == currentToken.Id &&
                        guid == currentToken.Guid)
                    {
                        continue;
                    }

                    token = new PersistentObjectToken(id, guid);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds candidate rows whose stored segment contains a distinctive piece of each text,
        /// then keeps only rows whose parsed segment text equals the full source and target.
        /// </summary>
        private static bool TryFindXmlSegmentTextMatch(
            SQLiteCommand command,
            PersistentObjectToken currentToken,
            bool excludeCurrent,
            string sourceText,
            string targetText,
            out PersistentObjectToken token)
        {
            token = null;
            string sourceSearchText = SelectLookupNeedle(sourceText);
            string targetSearchText = SelectLookupNeedle(targetText);
            // A side whose text is only tag markers yields no needle and is left out of the
            // filter. If both sides are left out there is nothing to filter on, so the method
            // returns false.
            if (string.IsNullOrWhiteSpace(sourceSearchText) &&
                string.IsNullOrWhiteSpace(targetSearchText))
            {
                return false;
            }

            command.Parameters.Clear();
            List<string> predicates = new List<string>();
            if (!string.IsNullOrWhiteSpace(sourceSearchText))
            {
                // The needle is XML-escaped because the text inside the stored segment XML holds
                // &, < and > as entities. LIKE escaping then makes %, _ and backslash literal. For
                // example, "Tom & Jerry 50%" becomes the pattern "%Tom &amp; Jerry 50\%%".
                predicates.Add("source_segment LIKE @source_like ESCAPE '\\'");
                command.Parameters.AddWithValue(
                    "@source_like",
                    BuildLikePattern(EscapeXmlText(sourceSearchText)));
            }

            if (!string.IsNullOrWhiteSpace(targetSearchText))
            {
                predicates.Add("target_segment LIKE @target_like ESCAPE '\\'");
                command.Parameters.AddWithValue(
                    "@target_like",
                    BuildLikePattern(EscapeXmlText(targetSearchText)));
            }

            if (excludeCurrent && currentToken != null)
            {
                predicates.Add("id <> @current_id");
                command.Parameters.AddWithValue("@current_id", currentToken.Id);
            }

            // SQLite LIKE ignores ASCII case by default, so this is only a prefilter. The ordinal
            // comparison below rejects rows that differ in case.
            command.CommandText =
                "SELECT id, guid, source_segment, target_segment FROM translation_units WHERE " +
                string.Join(" AND ", predicates.ToArray()) +
                " LIMIT " + MaxExactMatchCandidateRows.ToString(CultureInfo.InvariantCulture) + ";";

            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    int id = Convert.ToInt32(
                        reader["id"],
                        CultureInfo.InvariantCulture);
                    Guid guid = ReadGuid(reader["guid"]);
                    if (id <= 0 || guid == Guid.Empty)
                    {
                        continue;
                    }

                    if (excludeCurrent &&
                        currentToken != null &&
                        id == currentToken.Id &&
                        guid == currentToken.Guid)
                    {
                        continue;
                    }

                    string sourceSegment = Convert.ToString(
                        reader["source_segment"],
                        CultureInfo.InvariantCulture);
                    string targetSegment = Convert.ToString(
                        reader["target_segment"],
                        CultureInfo.InvariantCulture);
                    // Both sides must match. A row whose source matches but whose target differs
                    // is skipped, and the next candidate is read.
                    if (!SegmentXmlTextEquals(sourceSegment, sourceText) ||
                        !SegmentXmlTextEquals(targetSegment, targetText))
                    {
                        continue;
                    }

                    token = new PersistentObjectToken(id, guid);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the longest tag-free run of the text as the LIKE needle. For "Press
        /// &lt;1&gt;Save&lt;/1&gt; now" the runs are "Press", "Save" and "now", so the needle is
        /// "Press". Runs are also split at tabs, line breaks and repeated spaces, so the needle
        /// keeps the text exactly as written, and it is capped at 180 characters.
        /// OrderByDescending is stable, so on equal lengths the run that comes first in the text
        /// wins.
        /// </summary>
        private static string SelectLookupNeedle(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            List<string> candidates = TradosTagMarkerRegex
                .Replace(value, "\u001f")
                .Split(new [] { '\u001f' }, StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(item => Regex.Split(item ?? string.Empty, @"[^\S ]|\s{2,}"))
                .Select(delegate(string item)
                {
                    return (item ?? string.Empty).Trim();
                })
                .Where(delegate(string item)
                {
                    return item.Length > 0;
                })
                .OrderByDescending(delegate(string item)
                {
                    return item.Length;
                })
                .ToList();
            if (candidates.Count == 0)
            {
                return string.Empty;
            }

            string bestNeedle = candidates[0];
            return bestNeedle.Length <= 180
                ? bestNeedle
                : bestNeedle.Substring(0, 180);
        }

        /// <summary>
        /// Wraps the escaped value in % so it matches anywhere inside the stored column.
        /// </summary>
        private static string BuildLikePattern(string value)
        {
            return "%" + EscapeLikeValue(value ?? string.Empty) + "%";
        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added before % and _ are not doubled.
        /// The matching ESCAPE '\' clause is in the query text.
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("%", "\\%")
                .Replace("_", "\\_");
        }

        /// <summary>
        /// Escapes &amp; first so the ampersands of the &amp;lt; and &amp;gt; entities added
        /// afterwards are not escaped again.
        /// </summary>
        private static string EscapeXmlText(string value)
        {
            return (value ?? string.Empty)
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }

        /// <summary>
        /// When the segment parses as XML, its text and tag markers are compared. Otherwise the raw
        /// column string is compared. Tag-marker normalisation runs only if the exact ordinal
        /// comparison fails.
        /// </summary>
        private static bool SegmentXmlTextEquals(string segmentXml, string expectedText)
        {
            string expected = expectedText ?? string.Empty;
            string actual;
            if (!TryExtractSegmentTextFromSqliteXml(segmentXml, out actual))
            {
                actual = segmentXml ?? string.Empty;
            }

            // Normalisation touches only whitespace inside tag markers. For example, "< 1 >Save</
            // 1 >" and "<1>Save</1>" compare equal, but a difference in spacing between words
            // still counts.
            return string.Equals(actual, expected, StringComparison.Ordinal) ||
                string.Equals(
                    NormalizeTagMarkerText(actual),
                    NormalizeTagMarkerText(expected),
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// The "&lt;Segment" substring test is a cheap guard before XML parsing. A string without
        /// it, or one that fails to parse, gives false so the caller compares the raw string
        /// instead.
        /// </summary>
        private static bool TryExtractSegmentTextFromSqliteXml(
            string segmentXml,
            out string text)
        {
            text = string.Empty;
            if (string.IsNullOrWhiteSpace(segmentXml) ||
                segmentXml.IndexOf("<Segment", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            try
            {
                XDocument document = XDocument.Parse(segmentXml, LoadOptions.None);
                // Takes the first element named Elements anywhere in the document, matched by
                // local name so any namespace is accepted.
                XElement elements = document
                    .Descendants()
                    .FirstOrDefault(x => string.Equals(
                        x.Name.LocalName,
                        "Elements",
                        StringComparison.Ordinal));
                if (elements == null)
                {
                    return false;
                }

                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                // Only direct children are read. A Text child adds the unescaped content of its
                // first Value child, a Tag child adds a marker, and any other element adds
                // nothing.
                foreach (XElement element in elements.Elements())
                {
                    if (string.Equals(element.Name.LocalName, "Text", StringComparison.Ordinal))
                    {
                        XElement value = element.Elements()
                            .FirstOrDefault(x => string.Equals(
                                x.Name.LocalName,
                                "Value",
                                StringComparison.Ordinal));
                        if (value != null)
                        {
                            builder.Append(value.Value);
                        }

                        continue;
                    }

                    if (string.Equals(element.Name.LocalName, "Tag", StringComparison.Ordinal))
                    {
                        builder.Append(BuildTagMarker(element));
                    }
                }

                text = builder.ToString();
                return true;
            }
            catch
            {
                text = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Turns a Tag element into the marker text used for comparison. Type End or UnmatchedEnd
        /// gives "&lt;/a&gt;", Standalone gives "&lt;a/&gt;", and any other or missing type gives
        /// "&lt;a&gt;". For example, anchor "2" with type Standalone gives "&lt;2/&gt;". A tag
        /// without an anchor adds nothing to the text.
        /// </summary>
        private static string BuildTagMarker(XElement tag)
        {
            if (tag == null)
            {
                return string.Empty;
            }

            string anchor = ReadChildValue(tag, "Anchor");
            if (string.IsNullOrWhiteSpace(anchor))
            {
                return string.Empty;
            }

            string type = ReadChildValue(tag, "Type");
            if (string.Equals(type, "End", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "UnmatchedEnd", StringComparison.OrdinalIgnoreCase))
            {
                return "</" + anchor.Trim() + ">";
            }

            if (string.Equals(type, "Standalone", StringComparison.OrdinalIgnoreCase))
            {
                return "<" + anchor.Trim() + "/>";
            }

            return "<" + anchor.Trim() + ">";
        }

        /// <summary>
        /// Returns the concatenated text of the first direct child with this local name, or an
        /// empty string when there is none.
        /// </summary>
        private static string ReadChildValue(XElement parent, string childName)
        {
            XElement child = parent.Elements()
                .FirstOrDefault(delegate(XElement x)
                {
                    return string.Equals(x.Name.LocalName, childName, StringComparison.Ordinal);
                });
            return child == null ? string.Empty : child.Value;
        }

        /// <summary>
        /// Each marker matched by the regex has its whitespace runs collapsed to one space and
        /// trimmed. Spaces after "&lt;" or "&lt;/" and before "&gt;" or "/&gt;" are then removed.
        /// For example, "&lt; 3 / &gt;" becomes "&lt;3 / &gt;", then "&lt;3 /&gt;", then
        /// "&lt;3/&gt;".
        /// </summary>
        private static string NormalizeTagMarkerText(string value)
        {
            return TradosTagMarkerRegex.Replace(
                value ?? string.Empty,
                delegate(Match match)
                {
                    string normalized = Regex.Replace(
                        match.Value ?? string.Empty,
                        @"\s+",
                        " ").Trim();
                    normalized = Regex.Replace(normalized, @"<\s+", "<");
                    normalized = Regex.Replace(normalized, @"\s+>", ">");
                    normalized = Regex.Replace(normalized, @"\s+/>", "/>");
                    normalized = Regex.Replace(normalized, @"</\s+", "</");
                    return normalized;
                });
        }

        /// <summary>
        /// Resolves a unit id to a token using the given command. A missing id, a non-positive id
        /// or an unreadable guid gives false.
        /// </summary>
        internal static bool TryFindTokenByTuId(
            SQLiteCommand command,
            int tuId,
            out PersistentObjectToken token)
        {
            token = null;
            if (command == null || tuId <= 0)
            {
                return false;
            }

            try
            {
                command.Parameters.Clear();
                command.CommandText =
                    "SELECT id, guid FROM translation_units " +
                    "WHERE id = @id LIMIT 1;";
                command.Parameters.AddWithValue("@id", tuId);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int id = Convert.ToInt32(
                            reader["id"],
                            CultureInfo.InvariantCulture);
                        Guid guid = ReadGuid(reader["guid"]);
                        if (id <= 0 || guid == Guid.Empty)
                        {
                            continue;
                        }

                        token = new PersistentObjectToken(id, guid);
                        return true;
                    }
                }
            }
            catch
            {
                token = null;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns null for a blank or missing path. Open can still throw, and every caller wraps
        /// the call in a catch.
        /// </summary>
        private static SQLiteConnection OpenReadOnlyConnection(string tmPath)
        {
            if (string.IsNullOrWhiteSpace(tmPath) ||
                !File.Exists(tmPath.Trim()))
            {
                return null;
            }

            // FailIfMissing keeps a missing file from being created, and ReadOnly with "Query
            // Only" keeps the connection from writing. With Pooling off, disposing the connection
            // releases the file instead of leaving it held by the pool.
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder
            {
                DataSource = tmPath.Trim(),
                ReadOnly = true,
                FailIfMissing = true,
                JournalMode = SQLiteJournalModeEnum.Off,
                Pooling = false
            };
            builder["Query Only"] = true;

            SQLiteConnection connection = new SQLiteConnection(builder.ToString());
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Accepts a 16-byte blob or a parseable string. Null, DBNull, a blob of another length or
        /// unparseable text give Guid.Empty, which every caller treats as an invalid row.
        /// </summary>
        private static Guid ReadGuid(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return Guid.Empty;
            }

            byte[] bytes = value as byte[];
            if (bytes != null && bytes.Length == 16)
            {
                return new Guid(bytes);
            }

            Guid parsed;
            return Guid.TryParse(
                Convert.ToString(value, CultureInfo.InvariantCulture),
                out parsed)
                ? parsed
                : Guid.Empty;
        }

    }

    /// <summary>
    /// Holds one open connection and one command that every lookup reuses. Each lookup rewrites the
    /// command's text and parameters, so calls on one session must run one at a time. The caller
    /// that opened the session disposes it.
    /// </summary>
    internal sealed class TmCleanerFileBasedTmDuplicateLookupSession : IDisposable
    {
        private readonly SQLiteConnection _connection;
        private readonly SQLiteCommand _command;

        public TmCleanerFileBasedTmDuplicateLookupSession(SQLiteConnection connection)
        {
            // The session owns the connection passed in, and Dispose closes both the command
            // created here and that connection.
            _connection = connection ?? throw new ArgumentNullException("connection");
            _command = _connection.CreateCommand();
        }

        /// <summary>
        /// Checks for null before delegating because the duplicate search needs the current id to
        /// exclude.
        /// </summary>
        public bool TryFindExactDuplicate(
            PersistentObjectToken currentToken,
            string sourceText,
            string targetText,
            out PersistentObjectToken duplicateToken)
        {
            if (currentToken == null)
            {
                duplicateToken = null;
                return false;
            }

            return TmCleanerFileBasedTmDuplicateLookup.TryFindExactMatch(
                _command,
                currentToken,
                true,
                sourceText,
                targetText,
                out duplicateToken);
        }

        public bool TryFindExactMatch(
            string sourceText,
            string targetText,
            out PersistentObjectToken token)
        {
            return TmCleanerFileBasedTmDuplicateLookup.TryFindExactMatch(
                _command,
                null,
                false,
                sourceText,
                targetText,
                out token);
        }

        public bool TryFindTokenByTuId(int tuId, out PersistentObjectToken token)
        {
            return TmCleanerFileBasedTmDuplicateLookup.TryFindTokenByTuId(
                _command,
                tuId,
                out token);
        }

        public bool TryResolveOrdinalByTuId(
            int tuId,
            out PersistentObjectToken token,
            out int ordinal)
        {
            return TmCleanerFileBasedTmDuplicateLookup.TryResolveOrdinalByTuId(
                _command,
                tuId,
                out token,
                out ordinal);
        }

        /// <summary>
        /// Disposes the command before the connection it was created from.
        /// </summary>
        public void Dispose()
        {
            _command.Dispose();
            _connection.Dispose();
        }
    }
}
