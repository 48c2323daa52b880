// Stand-in for the Trados Studio SDK, written from the add-in's callers only.
// The .sdltm file is an SQLite database. Tables of this stand-in:
//   translation_memories(id, guid, name, source_language, target_language, creation_user, creation_date,
//                        last_modified_user, last_modified_date)          -- one row per language direction
//   translation_units(id INTEGER PRIMARY KEY, guid BLOB(16), translation_memory_id, source_hash, source_segment,
//                     target_hash, target_segment, creation_date, creation_user, change_date, change_user,
//                     last_used_date, last_used_user, usage_counter, field_values)
// source_segment/target_segment hold the segment XML of SegmentXml, which TM Cleaner's direct SQL reads;
// the API below reads and writes the same rows (every change is written at once).
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;

namespace Sdl.LanguagePlatform.TranslationMemoryApi
{
    internal sealed class SdltmDirectionRow
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string SourceLanguage { get; set; }
        public string TargetLanguage { get; set; }
    }

    internal static class SdltmStorage
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        private const string UnitColumns =
            "id, guid, source_segment, target_segment, creation_date, creation_user, change_date, change_user, " +
            "last_used_date, last_used_user, usage_counter, field_values";

        public static SQLiteConnection Open(string path, bool readOnly)
        {
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = path,
                FailIfMissing = true,
                Pooling = false,
                ReadOnly = readOnly
            };
            var connection = new SQLiteConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }

        public static void Create(string path, string name, string sourceLanguage, string targetLanguage, string user)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            var builder = new SQLiteConnectionStringBuilder { DataSource = path, Pooling = false };
            using (var connection = new SQLiteConnection(builder.ConnectionString))
            {
                connection.Open();
                // Only these two tables and their indexes are created here, while an .sdltm made
                // by Trados Studio also carries further tables, such as its fuzzy index data.
                Execute(connection,
                    "CREATE TABLE IF NOT EXISTS translation_memories (" +
                    "id INTEGER PRIMARY KEY AUTOINCREMENT, guid BLOB NOT NULL, name TEXT NOT NULL, " +
                    "source_language TEXT NOT NULL, target_language TEXT NOT NULL, " +
                    "creation_user TEXT, creation_date TEXT, last_modified_user TEXT, last_modified_date TEXT);");
                Execute(connection,
                    "CREATE TABLE IF NOT EXISTS translation_units (" +
                    "id INTEGER PRIMARY KEY AUTOINCREMENT, guid BLOB NOT NULL, translation_memory_id INTEGER NOT NULL, " +
                    "source_hash INTEGER, source_segment TEXT, target_hash INTEGER, target_segment TEXT, " +
                    "creation_date TEXT, creation_user TEXT, change_date TEXT, change_user TEXT, " +
                    "last_used_date TEXT, last_used_user TEXT, usage_counter INTEGER NOT NULL DEFAULT 0, field_values TEXT);");
                Execute(connection, "CREATE INDEX IF NOT EXISTS ix_translation_units_tm ON translation_units(translation_memory_id, id);");
                Execute(connection, "CREATE INDEX IF NOT EXISTS ix_translation_units_hash ON translation_units(translation_memory_id, source_hash);");

                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "INSERT INTO translation_memories (guid, name, source_language, target_language, creation_user, creation_date) " +
                        "VALUES (@guid, @name, @source, @target, @user, @date);";
                    command.Parameters.AddWithValue("@guid", Guid.NewGuid().ToByteArray());
                    command.Parameters.AddWithValue("@name", name ?? string.Empty);
                    command.Parameters.AddWithValue("@source", sourceLanguage ?? string.Empty);
                    command.Parameters.AddWithValue("@target", targetLanguage ?? string.Empty);
                    command.Parameters.AddWithValue("@user", user ?? string.Empty);
                    command.Parameters.AddWithValue("@date", FormatDate(DateTime.UtcNow));
                    command.ExecuteNonQuery();
                }
            }
        }

        public static List<SdltmDirectionRow> ReadDirections(string path)
        {
            var result = new List<SdltmDirectionRow>();
            using (var connection = Open(path, true))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id, name, source_language, target_language FROM translation_memories ORDER BY id;";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new SdltmDirectionRow
                        {
                            Id = Convert.ToInt32(reader["id"], CultureInfo.InvariantCulture),
                            Name = Convert.ToString(reader["name"], CultureInfo.InvariantCulture),
                            SourceLanguage = Convert.ToString(reader["source_language"], CultureInfo.InvariantCulture),
                            TargetLanguage = Convert.ToString(reader["target_language"], CultureInfo.InvariantCulture)
                        });
                    }
                }
            }

            return result;
        }

        public static void TouchDirections(string path, string user)
        {
            using (var connection = Open(path, false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE translation_memories SET last_modified_user = @user, last_modified_date = @date;";
                command.Parameters.AddWithValue("@user", user ?? string.Empty);
                command.Parameters.AddWithValue("@date", FormatDate(DateTime.UtcNow));
                command.ExecuteNonQuery();
            }
        }

        public static int Count(string path, int directionId)
        {
            using (var connection = Open(path, true))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(1) FROM translation_units WHERE translation_memory_id = @tm;";
                command.Parameters.AddWithValue("@tm", directionId);
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Up to <paramref name="limit"/> units after id <paramref name="afterId"/> (before it when backwards).</summary>
        public static List<TranslationUnit> ReadPage(string path, int directionId, int afterId, int limit, bool forward, CultureInfo source, CultureInfo target)
        {
            using (var connection = Open(path, true))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = forward
                    ? "SELECT " + UnitColumns + " FROM translation_units WHERE translation_memory_id = @tm AND id > @from ORDER BY id ASC LIMIT @limit;"
                    : "SELECT " + UnitColumns + " FROM translation_units WHERE translation_memory_id = @tm AND id < @from ORDER BY id DESC LIMIT @limit;";
                command.Parameters.AddWithValue("@tm", directionId);
                command.Parameters.AddWithValue("@from", !forward && afterId <= 0 ? int.MaxValue : afterId);
                command.Parameters.AddWithValue("@limit", limit);
                return ReadUnits(command, source, target);
            }
        }

        public static List<TranslationUnit> ReadAll(string path, int directionId, CultureInfo source, CultureInfo target)
        {
            using (var connection = Open(path, true))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT " + UnitColumns + " FROM translation_units WHERE translation_memory_id = @tm ORDER BY id;";
                command.Parameters.AddWithValue("@tm", directionId);
                return ReadUnits(command, source, target);
            }
        }

        public static TranslationUnit ReadOne(string path, int directionId, int id, CultureInfo source, CultureInfo target)
        {
            using (var connection = Open(path, true))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT " + UnitColumns + " FROM translation_units WHERE translation_memory_id = @tm AND id = @id;";
                command.Parameters.AddWithValue("@tm", directionId);
                command.Parameters.AddWithValue("@id", id);
                var units = ReadUnits(command, source, target);
                return units.Count == 0 ? null : units[0];
            }
        }

        /// <summary>The token of a unit of the direction with the same source and target text, or null.</summary>
        public static PersistentObjectToken FindSame(string path, int directionId, TranslationUnit unit, CultureInfo source, CultureInfo target)
        {
            var sourceText = unit.SourceSegment == null ? string.Empty : unit.SourceSegment.ToString();
            var targetText = unit.TargetSegment == null ? string.Empty : unit.TargetSegment.ToString();
            using (var connection = Open(path, true))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT " + UnitColumns + " FROM translation_units WHERE translation_memory_id = @tm AND source_hash = @hash ORDER BY id;";
                command.Parameters.AddWithValue("@tm", directionId);
                command.Parameters.AddWithValue("@hash", Hash(sourceText));
                foreach (var candidate in ReadUnits(command, source, target))
                {
                    if (string.Equals(candidate.SourceSegment.ToString(), sourceText, StringComparison.Ordinal) &&
                        string.Equals(candidate.TargetSegment.ToString(), targetText, StringComparison.Ordinal))
                    {
                        return candidate.ResourceId;
                    }
                }
            }

            return null;
        }

        public static PersistentObjectToken Insert(string path, int directionId, TranslationUnit unit, string user)
        {
            var guid = Guid.NewGuid();
            var now = DateTime.UtcNow;
            var fields = unit.SystemFields ?? new SystemFields();
            using (var connection = Open(path, false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "INSERT INTO translation_units (guid, translation_memory_id, source_hash, source_segment, target_hash, target_segment, " +
                    "creation_date, creation_user, change_date, change_user, last_used_date, last_used_user, usage_counter, field_values) " +
                    "VALUES (@guid, @tm, @source_hash, @source, @target_hash, @target, @created, @created_by, @changed, @changed_by, " +
                    "@used, @used_by, @usage, @fields); SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@guid", guid.ToByteArray());
                command.Parameters.AddWithValue("@tm", directionId);
                AddUnitParameters(command, unit);
                command.Parameters.AddWithValue("@created", FormatDate(fields.CreationDate == default(DateTime) ? now : fields.CreationDate));
                command.Parameters.AddWithValue("@created_by", string.IsNullOrEmpty(fields.CreationUser) ? user ?? string.Empty : fields.CreationUser);
                command.Parameters.AddWithValue("@changed", FormatDate(fields.ChangeDate == default(DateTime) ? now : fields.ChangeDate));
                command.Parameters.AddWithValue("@changed_by", string.IsNullOrEmpty(fields.ChangeUser) ? user ?? string.Empty : fields.ChangeUser);
                command.Parameters.AddWithValue("@used", FormatDate(fields.UseDate == default(DateTime) ? now : fields.UseDate));
                command.Parameters.AddWithValue("@used_by", fields.UseUser ?? string.Empty);
                command.Parameters.AddWithValue("@usage", fields.UseCount);
                var id = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                return new PersistentObjectToken(id, guid);
            }
        }

        /// <summary>Overwrites the unit's segments and fields; false when no row has that id and guid.</summary>
        public static bool Update(string path, int directionId, TranslationUnit unit, string user)
        {
            var fields = unit.SystemFields ?? new SystemFields();
            using (var connection = Open(path, false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "UPDATE translation_units SET source_hash = @source_hash, source_segment = @source, target_hash = @target_hash, " +
                    "target_segment = @target, change_date = @changed, change_user = @changed_by, last_used_user = @used_by, " +
                    "field_values = @fields WHERE translation_memory_id = @tm AND id = @id AND guid = @guid;";
                command.Parameters.AddWithValue("@tm", directionId);
                command.Parameters.AddWithValue("@id", unit.ResourceId.Id);
                command.Parameters.AddWithValue("@guid", unit.ResourceId.Guid.ToByteArray());
                AddUnitParameters(command, unit);
                command.Parameters.AddWithValue("@changed", FormatDate(fields.ChangeDate == default(DateTime) ? DateTime.UtcNow : fields.ChangeDate));
                command.Parameters.AddWithValue("@changed_by", string.IsNullOrEmpty(fields.ChangeUser) ? user ?? string.Empty : fields.ChangeUser);
                command.Parameters.AddWithValue("@used_by", fields.UseUser ?? string.Empty);
                return command.ExecuteNonQuery() > 0;
            }
        }

        public static bool Delete(string path, int directionId, PersistentObjectToken token)
        {
            using (var connection = Open(path, false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM translation_units WHERE translation_memory_id = @tm AND id = @id AND guid = @guid;";
                command.Parameters.AddWithValue("@tm", directionId);
                command.Parameters.AddWithValue("@id", token.Id);
                command.Parameters.AddWithValue("@guid", token.Guid.ToByteArray());
                return command.ExecuteNonQuery() > 0;
            }
        }

        private static void AddUnitParameters(SQLiteCommand command, TranslationUnit unit)
        {
            command.Parameters.AddWithValue("@source_hash", Hash(unit.SourceSegment == null ? string.Empty : unit.SourceSegment.ToString()));
            command.Parameters.AddWithValue("@source", SegmentXml.ToXml(unit.SourceSegment));
            command.Parameters.AddWithValue("@target_hash", Hash(unit.TargetSegment == null ? string.Empty : unit.TargetSegment.ToString()));
            command.Parameters.AddWithValue("@target", SegmentXml.ToXml(unit.TargetSegment));
            // Field values are stored as one XML text column on the unit row, whereas an .sdltm
            // written by Trados Studio keeps them in separate attribute tables.
            command.Parameters.AddWithValue("@fields", SegmentXml.FieldValuesToXml(unit.FieldValues));
        }

        private static List<TranslationUnit> ReadUnits(SQLiteCommand command, CultureInfo source, CultureInfo target)
        {
            var result = new List<TranslationUnit>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var unit = new TranslationUnit(
                        SegmentXml.FromXml(ReadString(reader["source_segment"]), source),
                        SegmentXml.FromXml(ReadString(reader["target_segment"]), target))
                    {
                        ResourceId = new PersistentObjectToken(Convert.ToInt32(reader["id"], CultureInfo.InvariantCulture), ReadGuid(reader["guid"])),
                        SystemFields = new SystemFields
                        {
                            CreationDate = ParseDate(reader["creation_date"]),
                            CreationUser = ReadString(reader["creation_user"]),
                            ChangeDate = ParseDate(reader["change_date"]),
                            ChangeUser = ReadString(reader["change_user"]),
                            UseDate = ParseDate(reader["last_used_date"]),
                            UseUser = ReadString(reader["last_used_user"]),
                            UseCount = reader["usage_counter"] == DBNull.Value ? 0 : Convert.ToInt32(reader["usage_counter"], CultureInfo.InvariantCulture)
                        },
                        FieldValues = SegmentXml.FieldValuesFromXml(ReadString(reader["field_values"]))
                    };
                    result.Add(unit);
                }
            }

            return result;
        }

        private static void Execute(SQLiteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        private static string ReadString(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static Guid ReadGuid(object value)
        {
            if (value is byte[] bytes && bytes.Length == 16)
            {
                return new Guid(bytes);
            }

            Guid parsed;
            return Guid.TryParse(ReadString(value), out parsed) ? parsed : Guid.Empty;
        }

        private static string FormatDate(DateTime value)
        {
            var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
            return utc.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        private static DateTime ParseDate(object value)
        {
            DateTime parsed;
            return DateTime.TryParseExact(ReadString(value), DateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed)
                ? parsed
                : default(DateTime);
        }

        /// <summary>A stable 64-bit FNV-1a hash of the segment text (string.GetHashCode differs between runtimes).</summary>
        private static long Hash(string text)
        {
            unchecked
            {
                ulong hash = 14695981039346656037UL;
                foreach (var c in text ?? string.Empty)
                {
                    hash ^= c;
                    hash *= 1099511628211UL;
                }

                return (long)hash;
            }
        }
    }
}
