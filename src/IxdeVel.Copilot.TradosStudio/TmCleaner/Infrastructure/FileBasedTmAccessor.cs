/*
 * Reads translation units from a translation memory file on disk as snapshots, and hands writes to
 * a separate write service. Each read opens a new FileBasedTranslationMemory from the stored full
 * path and picks a language direction with ResolveLanguageDirection. It then pages forward through
 * the units in batches of 100, turning each one into a snapshot with ToSnapshot, whose field JSON
 * comes from SerializeFieldValues and reflection-based property reads. No TM handle is kept
 * between calls; the instance holds only the path and its two service objects.
 * ServerBasedTmAccessor and TmCleanerTmReadService reuse the static helpers ToSnapshot and
 * SerializeFieldValues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class FileBasedTmAccessor : ITmCleanerTmAccessor
    {
        /// <summary>
        /// Serves three purposes: the batch size asked of the iterator, the page size used when the
        /// caller passes a limit of zero or less, and the threshold below which a batch is taken as
        /// the last one.
        /// </summary>
        private const int DefaultPageSize = 100;

        private readonly string _tmPath;
        private readonly TmCleanerFieldFilterService _fieldFilterService;
        private readonly TmCleanerTmWriteService _writeService;

        public FileBasedTmAccessor(string tmPath)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                throw new InvalidOperationException("TM path is required.");
            }

            // Trimmed and made absolute once, so a relative path is resolved against the current
            // directory at construction. The same full path is shown as DisplayName and passed to
            // the write service.
            _tmPath = Path.GetFullPath(tmPath.Trim());
            _fieldFilterService = new TmCleanerFieldFilterService();
            _writeService = new TmCleanerTmWriteService();
        }

        public TmCleanerTmAccessorKind Kind => TmCleanerTmAccessorKind.FileBased;

        public string DisplayName => _tmPath;

        /// <summary>
        /// Opens the TM each time the property is read. Any exception, such as a missing or
        /// unreadable file, gives false instead of propagating.
        /// </summary>
        public bool CanWrite
        {
            get
            {
                try
                {
                    var tm = new FileBasedTranslationMemory(_tmPath);
                    return !tm.IsReadOnly && tm.SupportsUpdate;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A missing file, an unresolvable direction or a failing count are logged and reported as
        /// 0, so callers cannot tell an empty TM from an unreadable one.
        /// </summary>
        public int CountTranslationUnits()
        {
            try
            {
                var tm = OpenTm();
                var languageDirection = ResolveLanguageDirection(tm);
                return languageDirection.GetTranslationUnitCount();
            }
            catch (Exception ex)
            {
                LocalLogger.AppendDebugLog($"[TmCleaner] CountTranslationUnits failed: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// The offset counts units that pass the filters, not raw units. Each call starts a new
        /// iterator at the beginning of the TM. Example: with offset 150, limit 50 and a filter
        /// matching every other unit, about 400 raw units are read: the first 300 give the 150
        /// skipped matches, and the next 100 give the 50 results.
        /// </summary>
        public IReadOnlyList<TmCleanerTuSnapshot> ReadPage(int offset, int limit, IReadOnlyList<TmCleanerFieldFilter> filters)
        {
            var safeOffset = Math.Max(0, offset);
            var safeLimit = limit <= 0 ? DefaultPageSize : limit;

            var results = new List<TmCleanerTuSnapshot>();
            var filteredOrdinal = 0;
            var tm = OpenTm();
            var languageDirection = ResolveLanguageDirection(tm);
            var iterator = new RegularIterator(DefaultPageSize)
            {
                Forward = true
            };

            while (results.Count < safeLimit)
            {
                TranslationUnit[] batch;
                try
                {
                    // The iterator is passed by ref so the API advances its position between
                    // batches. An exception ends the read and returns whatever was collected so
                    // far. The number in the log is the count of results kept, not the raw unit
                    // position.
                    batch = languageDirection.GetTranslationUnits(ref iterator);
                }
                catch (Exception ex)
                {
                    LocalLogger.AppendDebugLog($"[TmCleaner] ReadPage aborted on invalid TU near #{results.Count}: {ex.Message}");
                    break;
                }

                if (batch == null || batch.Length == 0)
                {
                    break;
                }

                // Units without a ResourceId are dropped before filtering, so they never count
                // toward the offset.
                foreach (var unit in batch.Where(x => x != null && x.ResourceId != null))
                {
                    var snapshot = ToSnapshot(unit);
                    if (!_fieldFilterService.Matches(snapshot.FieldValuesJson, filters))
                    {
                        continue;
                    }

                    // The post-increment numbers every matching unit from 0. With offset 2,
                    // matches 0 and 1 are skipped and match 2 is the first one returned.
                    if (filteredOrdinal++ < safeOffset)
                    {
                        continue;
                    }

                    results.Add(snapshot);

                    // Leaves the rest of this batch unread. The while condition then ends the loop
                    // because the limit has been reached.
                    if (results.Count >= safeLimit)
                    {
                        break;
                    }
                }

                // A batch shorter than the requested size is taken as the end of the TM, which
                // saves one more call that would return nothing.
                if (batch.Length < DefaultPageSize)
                {
                    break;
                }
            }

            return results;
        }

        /// <summary>
        /// Both parts of the token must parse, or the method returns null. A null input is treated
        /// as empty and fails to parse. The id is parsed with the invariant culture, so "12" is
        /// accepted and "1,2" is not. The TM is opened only after parsing, so a missing file throws
        /// only for a valid token, while lookup errors are logged and turned into null.
        /// </summary>
        public TmCleanerTuSnapshot ReadByToken(string tuId, string tuGuid)
        {
            if (!int.TryParse((tuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ||
                !Guid.TryParse((tuGuid ?? string.Empty).Trim(), out var guid))
            {
                return null;
            }

            var tm = OpenTm();
            var languageDirection = ResolveLanguageDirection(tm);
            TranslationUnit unit;
            try
            {
                unit = languageDirection.GetTranslationUnit(new PersistentObjectToken(id, guid));
            }
            catch (Exception ex)
            {
                LocalLogger.AppendDebugLog($"[TmCleaner] ReadByToken failed for TU {id}: {ex.Message}");
                return null;
            }

            return unit == null ? null : ToSnapshot(unit);
        }

        /// <summary>
        /// Passes the path, not an open TM, so the write service works on the file independently of
        /// this accessor's reads.
        /// </summary>
        public TmCleanerTmWriteResult Save(IEnumerable<TmCleanerPendingChange> operations, string changedBy)
        {
            return _writeService.Save(_tmPath, operations, changedBy);
        }

        private FileBasedTranslationMemory OpenTm()
        {
            // Checked first so a missing file raises a clear message that includes the path.
            if (!File.Exists(_tmPath))
            {
                throw new InvalidOperationException($"TM file does not exist: {_tmPath}");
            }

            return new FileBasedTranslationMemory(_tmPath);
        }

        /// <summary>
        /// Uses the TM's own LanguageDirection when it is set. Otherwise it takes the first entry
        /// of SupportedLanguageDirections. It throws when neither gives a direction.
        /// </summary>
        internal static ITranslationMemoryLanguageDirection ResolveLanguageDirection(FileBasedTranslationMemory tm)
        {
            if (tm.LanguageDirection != null)
            {
                return tm.LanguageDirection;
            }

            if (tm.SupportedLanguageDirections != null && tm.SupportedLanguageDirections.Count > 0)
            {
                var first = tm.GetLanguageDirection(tm.SupportedLanguageDirections[0]);
                if (first != null)
                {
                    return first;
                }
            }

            throw new InvalidOperationException("Unable to resolve TM language direction.");
        }

        /// <summary>
        /// A null segment becomes an empty string, and other segments are rendered with ToString.
        /// The id uses the invariant culture and the Guid uses the hyphenated "D" format, both of
        /// which ReadByToken parses back.
        /// </summary>
        internal static TmCleanerTuSnapshot ToSnapshot(TranslationUnit unit)
        {
            return new TmCleanerTuSnapshot
            {
                TuId = unit.ResourceId == null ? string.Empty : unit.ResourceId.Id.ToString(CultureInfo.InvariantCulture),
                TuGuid = unit.ResourceId == null ? string.Empty : unit.ResourceId.Guid.ToString("D"),
                Source = unit.SourceSegment == null ? string.Empty : unit.SourceSegment.ToString(),
                Target = unit.TargetSegment == null ? string.Empty : unit.TargetSegment.ToString(),
                FieldValuesJson = SerializeFieldValues(unit)
            };
        }

        /// <summary>
        /// Keys are case-insensitive, so fields named "Client" and "client" collapse into one entry
        /// and the later one wins. The name comes from Name, with FieldName as a fallback, and
        /// nameless values are skipped. System fields are added after custom fields, so they
        /// overwrite a custom field with the same key, such as "createdby". An exception keeps the
        /// entries gathered so far, and they are still serialized. A null unit gives "{}".
        /// </summary>
        internal static string SerializeFieldValues(TranslationUnit unit)
        {
            if (unit == null)
            {
                return "{}";
            }

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (unit.FieldValues != null)
                {
                    foreach (var fieldValue in unit.FieldValues)
                    {
                        if (fieldValue == null)
                        {
                            continue;
                        }

                        var name = ReadStringProperty(fieldValue, "Name");
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            name = ReadStringProperty(fieldValue, "FieldName");
                        }

                        if (string.IsNullOrWhiteSpace(name))
                        {
                            continue;
                        }

                        dict[name] = ReadFieldValueText(fieldValue);
                    }
                }

                var system = unit.SystemFields;
                if (system != null)
                {
                    AddSystemField(dict, "CreatedBy", system.CreationUser);
                    AddSystemField(dict, "ModifiedBy", system.ChangeUser);
                    // A default DateTime is treated as unset: it becomes an empty string, which
                    // AddSystemField skips. Other dates are converted to UTC and written in the
                    // round-trip "o" format.
                    AddSystemField(dict, "CreatedAtUtc", system.CreationDate == default(DateTime) ? string.Empty : system.CreationDate.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                    AddSystemField(dict, "ModifiedAtUtc", system.ChangeDate == default(DateTime) ? string.Empty : system.ChangeDate.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                }
            }
            catch
            {
            }

            return JsonConvert.SerializeObject(dict);
        }

        /// <summary>
        /// A blank value leaves the key out altogether, so a blank system field cannot overwrite an
        /// existing entry.
        /// </summary>
        private static void AddSystemField(IDictionary<string, string> map, string key, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            map[key] = value;
        }

        /// <summary>
        /// Tries the Value property, then Values, then the object's own ToString. A multi-valued
        /// field whose Values holds "a" and "b" yields "a|b" through ReadStringProperty.
        /// </summary>
        private static string ReadFieldValueText(object fieldValue)
        {
            var value = ReadStringProperty(fieldValue, "Value");
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            value = ReadStringProperty(fieldValue, "Values");
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return fieldValue == null ? string.Empty : fieldValue.ToString();
        }

        /// <summary>
        /// Looks up a public instance property by reflection. Any failure, including a missing
        /// property, a null value or a throwing getter, gives an empty string. Strings are not
        /// split into characters. Other enumerables are joined with "|", and their null items are
        /// dropped.
        /// </summary>
        private static string ReadStringProperty(object instance, string propertyName)
        {
            if (instance == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return string.Empty;
            }

            try
            {
                var prop = instance.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
                if (prop == null)
                {
                    return string.Empty;
                }

                var raw = prop.GetValue(instance, null);
                if (raw == null)
                {
                    return string.Empty;
                }

                if (raw is System.Collections.IEnumerable enumerable && !(raw is string))
                {
                    var parts = new List<string>();
                    foreach (var item in enumerable)
                    {
                        if (item != null)
                        {
                            parts.Add(item.ToString());
                        }
                    }

                    return string.Join("|", parts);
                }

                return raw.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
