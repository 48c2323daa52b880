/*
 * Persists style-guide and terminology rules as one indented JSON file and applies them to
 * translation units. Every read and write passes through Normalize, which trims fields, fills
 * missing ids and timestamps and drops empty entries. Mutating calls take _syncRoot, reload the
 * file with the strict loader, change a list and rewrite the whole file. Imports read a JSON or
 * delimited file into a separate config and merge it by id, then by name or term key.
 * BuildPromptContext and InspectLocal read through the tolerant Load, which returns an empty
 * config on any failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// Holds no cached config: each call reads the file again, so edits made to the file between
    /// calls are picked up, and two store instances on one path only see each other's writes
    /// through the file.
    /// </summary>
    public sealed class TmCleanerGuideTermConfigStore
    {
        /// <summary>
        /// Indented output keeps the stored file hand-editable, and null properties are left out of
        /// the JSON instead of being written as null.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Serializes load-modify-save sequences within this instance only. Another instance on the
        /// same path has its own lock object, so it can interleave writes with this one.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly string _configPath;

        /// <summary>
        /// Uses the default file name resolved by TmCleanerStoragePaths.
        /// </summary>
        public TmCleanerGuideTermConfigStore()
            : this(TmCleanerStoragePaths.GetPath("tm_cleaner_style_terms.json"))
        {
        }

        /// <summary>
        /// A null, empty or whitespace path falls back to the same default file as the
        /// parameterless constructor; any other path is trimmed before use.
        /// </summary>
        public TmCleanerGuideTermConfigStore(string configPath)
        {
            _configPath = string.IsNullOrWhiteSpace(configPath)
                ? TmCleanerStoragePaths.GetPath("tm_cleaner_style_terms.json")
                : configPath.Trim();
        }

        /// <summary>
        /// Never returns null. A missing file, an unreadable file or invalid JSON all give an empty
        /// config, and a fresh object is built on every call.
        /// </summary>
        public TmCleanerGuideTermConfig Load()
        {
            lock (_syncRoot)
            {
                return LoadUnsafe();
            }
        }

        /// <summary>
        /// Normalize mutates the caller's object: it trims its fields, assigns ids to entries
        /// without one and removes empty entries before anything is written.
        /// </summary>
        public void Save(TmCleanerGuideTermConfig config)
        {
            lock (_syncRoot)
            {
                SaveUnsafe(Normalize(config));
            }
        }

        /// <summary>
        /// A null entry is ignored. The entry object is normalized in place, and a blank Id is
        /// replaced with a new GUID, so an entry without an id can only match an existing one by
        /// name.
        /// </summary>
        public void UpsertStyleGuide(TmCleanerStyleGuideEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                // The strict loader throws on a corrupt file, so the upsert fails instead of
                // overwriting the stored file with a config holding only this entry.
                var config = LoadForWriteUnsafe();
                var normalized = NormalizeStyleGuide(entry);
                // Id match wins over name match. For example, renaming a guide while keeping its
                // id replaces the old guide instead of adding a second one.
                var index = config.StyleGuides.FindIndex(x => SameId(x.Id, normalized.Id));
                if (index < 0)
                {
                    // Name is already trimmed by NormalizeStyleGuide, so a guide named "Marketing
                    // " matches a stored "marketing".
                    index = config.StyleGuides.FindIndex(x => string.Equals(x.Name, normalized.Name, StringComparison.OrdinalIgnoreCase));
                }

                if (index >= 0)
                {
                    config.StyleGuides[index] = normalized;
                }
                else
                {
                    config.StyleGuides.Add(normalized);
                }

                SaveUnsafe(config);
            }
        }

        /// <summary>
        /// Same flow as UpsertStyleGuide, except the fallback match compares the source, required
        /// and forbidden terms together through SameTermKey.
        /// </summary>
        public void UpsertTerminology(TmCleanerTerminologyEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                var config = LoadForWriteUnsafe();
                var normalized = NormalizeTerminology(entry);
                var index = config.Terminology.FindIndex(x => SameId(x.Id, normalized.Id));
                if (index < 0)
                {
                    index = config.Terminology.FindIndex(x => SameTermKey(x, normalized));
                }

                if (index >= 0)
                {
                    config.Terminology[index] = normalized;
                }
                else
                {
                    config.Terminology.Add(normalized);
                }

                SaveUnsafe(config);
            }
        }

        /// <summary>
        /// Returns false without touching the file for a blank id. Ids are compared trimmed and
        /// case-insensitively.
        /// </summary>
        public bool DeleteStyleGuide(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            lock (_syncRoot)
            {
                var config = LoadForWriteUnsafe();
                // RemoveAll removes every entry with a matching id, not just the first.
                var removed = config.StyleGuides.RemoveAll(x => SameId(x.Id, id)) > 0;
                // The file is rewritten only when something was removed, so deleting an unknown id
                // leaves it untouched.
                if (removed)
                {
                    SaveUnsafe(config);
                }

                return removed;
            }
        }

        public bool DeleteTerminology(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            lock (_syncRoot)
            {
                var config = LoadForWriteUnsafe();
                var removed = config.Terminology.RemoveAll(x => SameId(x.Id, id)) > 0;
                if (removed)
                {
                    SaveUnsafe(config);
                }

                return removed;
            }
        }

        /// <summary>
        /// Returns the merged config together with the counts of added and updated entries.
        /// </summary>
        public TmCleanerGuideTermImportResult ImportIncremental(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new FileNotFoundException("Import file was not found.", filePath);
            }

            // The import file is parsed outside the lock because it is not the store's own file. A
            // parse error thrown here leaves the stored file unchanged.
            var imported = LoadImportFile(filePath);
            lock (_syncRoot)
            {
                var merged = MergeIncremental(LoadForWriteUnsafe(), imported);
                SaveUnsafe(merged.Config);
                return merged;
            }
        }

        /// <summary>
        /// Writes the current config through the tolerant Load. The trimmed target path is created
        /// if needed and returned to the caller.
        /// </summary>
        public string Export(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new InvalidOperationException("Export path is required.");
            }

            var target = filePath.Trim();
            var directory = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var config = Load();
            File.WriteAllText(target, JsonConvert.SerializeObject(config, SerializerSettings), Encoding.UTF8);
            return target;
        }

        /// <summary>
        /// Builds plain-text prompt lines: enabled style guides in stored order, then enabled terms
        /// relevant to this segment. Returns an empty string when neither section has entries.
        /// </summary>
        public string BuildPromptContext(string source, string target, int maxStyleGuides, int maxTerms)
        {
            var config = Load();
            var lines = new List<string>();
            // Math.Max(1, …) keeps the limit at one or more: a maxStyleGuides of 0 or -5 still
            // takes the first enabled guide.
            var styleGuides = config.StyleGuides
                .Where(x => x != null && x.Enabled)
                .Take(Math.Max(1, maxStyleGuides))
                .ToList();

            if (styleGuides.Count > 0)
            {
                lines.Add("[Style guides]");
                foreach (var guide in styleGuides)
                {
                    lines.Add("- " + (string.IsNullOrWhiteSpace(guide.Name) ? "Untitled" : guide.Name.Trim()));
                    if (!string.IsNullOrWhiteSpace(guide.Locale))
                    {
                        lines.Add("  Locale: " + guide.Locale.Trim());
                    }

                    if (!string.IsNullOrWhiteSpace(guide.Domain))
                    {
                        lines.Add("  Domain: " + guide.Domain.Trim());
                    }

                    if (!string.IsNullOrWhiteSpace(guide.Content))
                    {
                        // Guide content is whitespace-collapsed onto one line and cut to 900
                        // characters, so multi-line rules become a single "Rules:" line.
                        lines.Add("  Rules: " + CollapseWhitespace(guide.Content, 900));
                    }
                }
            }

            var cleanSource = NormalizeComparable(source);
            var cleanTarget = NormalizeComparable(target);
            // A term is included when its source term occurs in the source, or any required or
            // forbidden target term occurs in the target (see TermApplies). Terms are taken in
            // stored order until the limit is reached.
            var terms = config.Terminology
                .Where(x => x != null && x.Enabled)
                .Where(x => TermApplies(x, cleanSource, cleanTarget))
                .Take(Math.Max(1, maxTerms))
                .ToList();

            if (terms.Count > 0)
            {
                lines.Add("[Terminology]");
                foreach (var term in terms)
                {
                    // Required and forbidden terms are printed as stored, with their separators,
                    // not split into separate items.
                    lines.Add("- Source: " + (term.SourceTerm ?? string.Empty)
                        + "; Required target: " + (term.RequiredTargetTerms ?? string.Empty)
                        + "; Forbidden target: " + (term.ForbiddenTargetTerms ?? string.Empty)
                        + (string.IsNullOrWhiteSpace(term.Note) ? string.Empty : "; Note: " + term.Note.Trim()));
                }
            }

            return lines.Count == 0 ? string.Empty : string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Checks one translation unit locally against enabled terms and style guides. The chinese
        /// flag only selects the language of the reason text; the rule ids and severities are the
        /// same in both languages.
        /// </summary>
        public IReadOnlyList<TmCleanerFinding> InspectLocal(string tuId, string source, string target, bool chinese)
        {
            var config = Load();
            var findings = new List<TmCleanerFinding>();
            var cleanSource = NormalizeComparable(source);
            var cleanTarget = NormalizeComparable(target);
            var safeTuId = tuId ?? string.Empty;

            foreach (var term in config.Terminology.Where(x => x != null && x.Enabled))
            {
                // A term with a blank source term is not filtered by the source, so its required
                // and forbidden checks run on every segment.
                var sourceTerm = NormalizeComparable(term.SourceTerm);
                if (!string.IsNullOrWhiteSpace(sourceTerm) && cleanSource.IndexOf(sourceTerm, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                var required = SplitTerms(term.RequiredTargetTerms);
                // One required-terms finding is raised when none of the alternatives is found. For
                // example, required "colour|color" passes if either word appears in the target.
                if (required.Count > 0 && !required.Any(x => cleanTarget.IndexOf(NormalizeComparable(x), StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    findings.Add(CreateFinding(
                        safeTuId,
                        "TerminologyRequired",
                        TmCleanerFindingSeverity.High,
                        source,
                        target,
                        chinese
                            ? "源文包含术语“" + (term.SourceTerm ?? string.Empty) + "”，但译文未使用任何必用译法：" + string.Join(", ", required) + "。"
                            : "The source contains term \"" + (term.SourceTerm ?? string.Empty) + "\", but the target does not use any required translation: " + string.Join(", ", required) + ".",
                        target));
                }

                // Only the first forbidden term found in the target is reported, so at most one
                // forbidden-terms finding comes from each term entry.
                var forbidden = SplitTerms(term.ForbiddenTargetTerms)
                    .FirstOrDefault(x => cleanTarget.IndexOf(NormalizeComparable(x), StringComparison.OrdinalIgnoreCase) >= 0);
                if (!string.IsNullOrWhiteSpace(forbidden))
                {
                    findings.Add(CreateFinding(
                        safeTuId,
                        "TerminologyForbidden",
                        TmCleanerFindingSeverity.High,
                        source,
                        target,
                        chinese ? "译文使用了禁用术语“" + forbidden + "”。" : "The target uses forbidden terminology \"" + forbidden + "\".",
                        target));
                }
            }

            // Each forbidden phrase found in the target gives its own finding, so one guide can
            // add several medium-severity findings.
            foreach (var guide in config.StyleGuides.Where(x => x != null && x.Enabled))
            {
                foreach (var phrase in ExtractForbiddenStylePhrases(guide.Content))
                {
                    if (cleanTarget.IndexOf(NormalizeComparable(phrase), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        findings.Add(CreateFinding(
                            safeTuId,
                            "StyleGuideForbidden",
                            TmCleanerFindingSeverity.Medium,
                            source,
                            target,
                            chinese ? "译文包含风格指南禁用表达“" + phrase + "”。" : "The target contains a style-guide forbidden expression: \"" + phrase + "\".",
                            target));
                    }
                }
            }

            return findings;
        }

        /// <summary>
        /// Every exception is swallowed. Callers that only read see a missing file and a corrupt
        /// file the same way.
        /// </summary>
        private TmCleanerGuideTermConfig LoadUnsafe()
        {
            try
            {
                if (!File.Exists(_configPath))
                {
                    return new TmCleanerGuideTermConfig();
                }

                var json = File.ReadAllText(_configPath, Encoding.UTF8);
                return Normalize(JsonConvert.DeserializeObject<TmCleanerGuideTermConfig>(json));
            }
            catch
            {
                return new TmCleanerGuideTermConfig();
            }
        }

        private TmCleanerGuideTermConfig LoadForWriteUnsafe()
        {
            // Used before a write: a missing file gives an empty config, but read or parse
            // failures propagate so the stored file is not replaced.
            if (!File.Exists(_configPath))
            {
                return new TmCleanerGuideTermConfig();
            }

            var json = File.ReadAllText(_configPath, Encoding.UTF8);
            return Normalize(JsonConvert.DeserializeObject<TmCleanerGuideTermConfig>(json));
        }

        /// <summary>
        /// The config is normalized again before serializing, so entries added without an id or
        /// timestamp get them on disk. The directory is created first so the first save works on a
        /// fresh install.
        /// </summary>
        private void SaveUnsafe(TmCleanerGuideTermConfig config)
        {
            var directory = Path.GetDirectoryName(_configPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(_configPath, JsonConvert.SerializeObject(Normalize(config), SerializerSettings), Encoding.UTF8);
        }

        /// <summary>
        /// Only a ".json" extension (any case) selects JSON parsing; any other extension, or none,
        /// is parsed as comma- or tab-delimited text.
        /// </summary>
        private static TmCleanerGuideTermConfig LoadImportFile(string filePath)
        {
            var ext = Path.GetExtension(filePath) ?? string.Empty;
            if (string.Equals(ext, ".json", StringComparison.OrdinalIgnoreCase))
            {
                return LoadJsonImport(filePath);
            }

            return LoadDelimitedImport(filePath);
        }

        /// <summary>
        /// A whitespace-only file gives an empty config. A JSON array at the root is read as a bare
        /// list of terminology entries, and any other root is read as a full config. Malformed JSON
        /// throws from JToken.Parse.
        /// </summary>
        private static TmCleanerGuideTermConfig LoadJsonImport(string filePath)
        {
            var json = File.ReadAllText(filePath, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new TmCleanerGuideTermConfig();
            }

            var token = JToken.Parse(json);
            if (token.Type == JTokenType.Array)
            {
                return Normalize(new TmCleanerGuideTermConfig
                {
                    Terminology = token.ToObject<List<TmCleanerTerminologyEntry>>() ?? new List<TmCleanerTerminologyEntry>()
                });
            }

            return Normalize(token.ToObject<TmCleanerGuideTermConfig>());
        }

        /// <summary>
        /// Rows with every cell blank are skipped. The first line is treated as a header only if
        /// one of its cells is "type", "source" or "sourceTerm" (any case); otherwise every line,
        /// including the first, is read by position.
        /// </summary>
        private static TmCleanerGuideTermConfig LoadDelimitedImport(string filePath)
        {
            var result = new TmCleanerGuideTermConfig();
            var lines = File.ReadAllLines(filePath, Encoding.UTF8);
            if (lines.Length == 0)
            {
                return result;
            }

            var startIndex = 0;
            var header = SplitDelimitedLine(lines[0]);
            var isHeader = header.Any(x => string.Equals(x, "type", StringComparison.OrdinalIgnoreCase))
                || header.Any(x => string.Equals(x, "source", StringComparison.OrdinalIgnoreCase))
                || header.Any(x => string.Equals(x, "sourceTerm", StringComparison.OrdinalIgnoreCase));
            if (isHeader)
            {
                startIndex = 1;
            }

            for (var i = startIndex; i < lines.Length; i++)
            {
                var values = SplitDelimitedLine(lines[i]);
                if (values.Count == 0 || values.All(string.IsNullOrWhiteSpace))
                {
                    continue;
                }

                if (isHeader)
                {
                    AddHeaderMappedRow(result, header, values);
                }
                else
                {
                    AddPositionalRow(result, values);
                }
            }

            return Normalize(result);
        }

        /// <summary>
        /// Header names become case-insensitive keys. A row shorter than the header just lacks the
        /// later keys, extra cells past the header are dropped, and a repeated header name keeps
        /// the later column's value.
        /// </summary>
        private static void AddHeaderMappedRow(TmCleanerGuideTermConfig config, List<string> headers, List<string> row)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < headers.Count && i < row.Count; i++)
            {
                map[headers[i]] = row[i];
            }

            var type = ReadMap(map, "type");
            // Only a type of "style" or "styleGuide" makes a style guide. Any other value,
            // including a blank one, makes the row a terminology entry.
            if (string.Equals(type, "style", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "styleGuide", StringComparison.OrdinalIgnoreCase))
            {
                config.StyleGuides.Add(new TmCleanerStyleGuideEntry
                {
                    Id = ReadMap(map, "id"),
                    Name = FirstNonEmpty(ReadMap(map, "name"), ReadMap(map, "title")),
                    Content = FirstNonEmpty(ReadMap(map, "content"), ReadMap(map, "rules")),
                    Locale = ReadMap(map, "locale"),
                    Domain = ReadMap(map, "domain"),
                    Enabled = ParseEnabled(ReadMap(map, "enabled"), true)
                });
                return;
            }

            // Alternate column names are tried in order: for the required terms,
            // "requiredTargetTerms", then "required", then "target". The first non-blank value is
            // used, trimmed.
            config.Terminology.Add(new TmCleanerTerminologyEntry
            {
                Id = ReadMap(map, "id"),
                SourceTerm = FirstNonEmpty(ReadMap(map, "sourceTerm"), ReadMap(map, "source")),
                RequiredTargetTerms = FirstNonEmpty(ReadMap(map, "requiredTargetTerms"), ReadMap(map, "required"), ReadMap(map, "target")),
                ForbiddenTargetTerms = FirstNonEmpty(ReadMap(map, "forbiddenTargetTerms"), ReadMap(map, "forbidden")),
                Note = ReadMap(map, "note"),
                Enabled = ParseEnabled(ReadMap(map, "enabled"), true)
            });
        }

        /// <summary>
        /// Positional style rows are: "style", name, content, locale, domain, enabled. Rows that
        /// omit the enabled column are enabled.
        /// </summary>
        private static void AddPositionalRow(TmCleanerGuideTermConfig config, List<string> row)
        {
            var type = row.Count > 0 ? row[0] : string.Empty;
            if (string.Equals(type, "style", StringComparison.OrdinalIgnoreCase))
            {
                config.StyleGuides.Add(new TmCleanerStyleGuideEntry
                {
                    Name = row.Count > 1 ? row[1] : string.Empty,
                    Content = row.Count > 2 ? row[2] : string.Empty,
                    Locale = row.Count > 3 ? row[3] : string.Empty,
                    Domain = row.Count > 4 ? row[4] : string.Empty,
                    Enabled = row.Count <= 5 || ParseEnabled(row[5], true)
                });
                return;
            }

            // A leading "term" cell is skipped. For example, "term,apple,pomme,,fruit" and
            // "apple,pomme,,fruit" both give source "apple", required "pomme", forbidden empty and
            // note "fruit".
            var offset = string.Equals(type, "term", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            config.Terminology.Add(new TmCleanerTerminologyEntry
            {
                SourceTerm = row.Count > offset ? row[offset] : string.Empty,
                RequiredTargetTerms = row.Count > offset + 1 ? row[offset + 1] : string.Empty,
                ForbiddenTargetTerms = row.Count > offset + 2 ? row[offset + 2] : string.Empty,
                Note = row.Count > offset + 3 ? row[offset + 3] : string.Empty,
                Enabled = row.Count <= offset + 4 || ParseEnabled(row[offset + 4], true)
            });
        }

        /// <summary>
        /// Every incoming entry is replaced whole, not merged field by field. Entries read from CSV
        /// carry no id, so Normalize gives them random ids, and they can then only match by name or
        /// term key.
        /// </summary>
        private static TmCleanerGuideTermImportResult MergeIncremental(TmCleanerGuideTermConfig existing, TmCleanerGuideTermConfig imported)
        {
            var merged = Normalize(existing);
            var incoming = Normalize(imported);
            var result = new TmCleanerGuideTermImportResult { Config = merged };

            foreach (var styleGuide in incoming.StyleGuides)
            {
                // Matching runs against the growing merged list. If an import holds the same term
                // twice, the second copy replaces the first and is counted as an update, not as an
                // add.
                var index = merged.StyleGuides.FindIndex(x => SameId(x.Id, styleGuide.Id));
                if (index < 0)
                {
                    index = merged.StyleGuides.FindIndex(x => string.Equals(x.Name, styleGuide.Name, StringComparison.OrdinalIgnoreCase));
                }

                if (index >= 0)
                {
                    merged.StyleGuides[index] = styleGuide;
                    result.UpdatedStyleGuides++;
                }
                else
                {
                    merged.StyleGuides.Add(styleGuide);
                    result.AddedStyleGuides++;
                }
            }

            foreach (var term in incoming.Terminology)
            {
                var index = merged.Terminology.FindIndex(x => SameId(x.Id, term.Id));
                if (index < 0)
                {
                    index = merged.Terminology.FindIndex(x => SameTermKey(x, term));
                }

                if (index >= 0)
                {
                    merged.Terminology[index] = term;
                    result.UpdatedTerms++;
                }
                else
                {
                    merged.Terminology.Add(term);
                    result.AddedTerms++;
                }
            }

            // Runs Normalize once more on the merged list, the same object the result already
            // holds.
            result.Config = Normalize(merged);
            return result;
        }

        /// <summary>
        /// Mutates and returns the given object, or a new one when it is null. Style guides need a
        /// name or content to survive; terms need a source, required or forbidden term, so an entry
        /// holding only a note is dropped.
        /// </summary>
        private static TmCleanerGuideTermConfig Normalize(TmCleanerGuideTermConfig config)
        {
            var normalized = config ?? new TmCleanerGuideTermConfig();
            normalized.StyleGuides = (normalized.StyleGuides ?? new List<TmCleanerStyleGuideEntry>())
                .Where(x => x != null)
                .Select(NormalizeStyleGuide)
                .Where(x => !string.IsNullOrWhiteSpace(x.Name) || !string.IsNullOrWhiteSpace(x.Content))
                .ToList();
            normalized.Terminology = (normalized.Terminology ?? new List<TmCleanerTerminologyEntry>())
                .Where(x => x != null)
                .Select(NormalizeTerminology)
                .Where(x => !string.IsNullOrWhiteSpace(x.SourceTerm)
                    || !string.IsNullOrWhiteSpace(x.RequiredTargetTerms)
                    || !string.IsNullOrWhiteSpace(x.ForbiddenTargetTerms))
                .ToList();
            return normalized;
        }

        /// <summary>
        /// Modifies the entry in place. A blank Id gets a new 32-hex-digit GUID; a default
        /// timestamp becomes the current UTC time, and any other value is converted with
        /// ToUniversalTime.
        /// </summary>
        private static TmCleanerStyleGuideEntry NormalizeStyleGuide(TmCleanerStyleGuideEntry entry)
        {
            var normalized = entry ?? new TmCleanerStyleGuideEntry();
            if (string.IsNullOrWhiteSpace(normalized.Id))
            {
                normalized.Id = Guid.NewGuid().ToString("N");
            }

            normalized.Name = (normalized.Name ?? string.Empty).Trim();
            normalized.Content = (normalized.Content ?? string.Empty).Trim();
            normalized.Locale = (normalized.Locale ?? string.Empty).Trim();
            normalized.Domain = (normalized.Domain ?? string.Empty).Trim();
            normalized.UpdatedAtUtc = normalized.UpdatedAtUtc == default(DateTime)
                ? DateTime.UtcNow
                : normalized.UpdatedAtUtc.ToUniversalTime();
            return normalized;
        }

        /// <summary>
        /// Same rules as NormalizeStyleGuide, applied to the terminology fields.
        /// </summary>
        private static TmCleanerTerminologyEntry NormalizeTerminology(TmCleanerTerminologyEntry entry)
        {
            var normalized = entry ?? new TmCleanerTerminologyEntry();
            if (string.IsNullOrWhiteSpace(normalized.Id))
            {
                normalized.Id = Guid.NewGuid().ToString("N");
            }

            normalized.SourceTerm = (normalized.SourceTerm ?? string.Empty).Trim();
            normalized.RequiredTargetTerms = (normalized.RequiredTargetTerms ?? string.Empty).Trim();
            normalized.ForbiddenTargetTerms = (normalized.ForbiddenTargetTerms ?? string.Empty).Trim();
            normalized.Note = (normalized.Note ?? string.Empty).Trim();
            normalized.UpdatedAtUtc = normalized.UpdatedAtUtc == default(DateTime)
                ? DateTime.UtcNow
                : normalized.UpdatedAtUtc.ToUniversalTime();
            return normalized;
        }

        /// <summary>
        /// Builds an open LocalQA finding. The key joins the rule id, the unit id and a hash of the
        /// unit id, rule id and reason, so two findings of the same rule on one unit get different
        /// keys when their reason texts differ.
        /// </summary>
        private static TmCleanerFinding CreateFinding(
            string tuId,
            string ruleId,
            TmCleanerFindingSeverity severity,
            string source,
            string target,
            string reason,
            string suggestion)
        {
            var hash = Math.Abs(((tuId ?? string.Empty) + "|" + ruleId + "|" + reason).GetHashCode())
                .ToString(CultureInfo.InvariantCulture);
            return new TmCleanerFinding
            {
                FindingKey = "LocalQA|" + ruleId + "|" + (tuId ?? string.Empty) + "|" + hash,
                TuId = tuId ?? string.Empty,
                Origin = "LocalQA",
                RuleId = ruleId ?? string.Empty,
                Severity = severity,
                Source = source ?? string.Empty,
                Target = target ?? string.Empty,
                Reason = reason ?? string.Empty,
                Suggestion = suggestion ?? string.Empty,
                Status = TmCleanerFindingStatus.Open
            };
        }

        /// <summary>
        /// Compares whole whitespace-collapsed strings, not split term lists, so required "a|b" and
        /// "a, b" count as different keys even though SplitTerms gives the same items for both.
        /// </summary>
        private static bool SameTermKey(TmCleanerTerminologyEntry left, TmCleanerTerminologyEntry right)
        {
            return left != null
                && right != null
                && string.Equals(NormalizeComparable(left.SourceTerm), NormalizeComparable(right.SourceTerm), StringComparison.OrdinalIgnoreCase)
                && string.Equals(NormalizeComparable(left.RequiredTargetTerms), NormalizeComparable(right.RequiredTargetTerms), StringComparison.OrdinalIgnoreCase)
                && string.Equals(NormalizeComparable(left.ForbiddenTargetTerms), NormalizeComparable(right.ForbiddenTargetTerms), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank ids never match anything, not even another blank id, so entries without ids fall
        /// through to the name or key match.
        /// </summary>
        private static bool SameId(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left)
                && !string.IsNullOrWhiteSpace(right)
                && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Either direction is enough: for example, a term with source "invoice" applies to a
        /// segment whose source lacks "invoice" if its target contains one of the term's required
        /// or forbidden terms.
        /// </summary>
        private static bool TermApplies(TmCleanerTerminologyEntry term, string cleanSource, string cleanTarget)
        {
            if (term == null)
            {
                return false;
            }

            var sourceTerm = NormalizeComparable(term.SourceTerm);
            if (!string.IsNullOrWhiteSpace(sourceTerm) && cleanSource.IndexOf(sourceTerm, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Blank items are filtered out because IndexOf with an empty string returns 0, which
            // would make every term apply.
            return SplitTerms(term.RequiredTargetTerms).Concat(SplitTerms(term.ForbiddenTargetTerms))
                .Select(NormalizeComparable)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Any(x => cleanTarget.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Splits on |, /, comma, semicolon and line breaks, trims each item, drops empty ones and
        /// removes case-insensitive duplicates. For example, "Color/colour; COLOR" gives ["Color",
        /// "colour"]. A term containing a slash is split too.
        /// </summary>
        private static List<string> SplitTerms(string value)
        {
            return (value ?? string.Empty)
                .Split(new[] { '|', '/', ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Scans guide content line by line for lines like "Avoid: foo, bar" and yields "foo" and
        /// "bar". The key before the colon must equal "DoNot" or "Avoid" (any case), or contain one
        /// of the two Chinese keywords.
        /// </summary>
        private static IEnumerable<string> ExtractForbiddenStylePhrases(string content)
        {
            foreach (var line in (content ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var clean = line.Trim();
                var colon = clean.IndexOf(':');
                if (colon < 0)
                {
                    // The full-width colon is used only when the line has no ASCII colon.
                    colon = clean.IndexOf('：');
                }

                // A colon at position 0 leaves an empty key, so such lines are skipped as well.
                if (colon <= 0)
                {
                    continue;
                }

                var key = clean.Substring(0, colon).Trim();
                if (!(string.Equals(key, "DoNot", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "Avoid", StringComparison.OrdinalIgnoreCase)
                    || key.IndexOf("禁用", StringComparison.OrdinalIgnoreCase) >= 0
                    || key.IndexOf("避免", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    continue;
                }

                foreach (var item in SplitTerms(clean.Substring(colon + 1)))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Removes tag markers through QACore.RemoveTagMarkers, turns each run of whitespace into
        /// one space and trims. For example, "  foo \n bar " becomes "foo bar". Null becomes an
        /// empty string.
        /// </summary>
        private static string NormalizeComparable(string value)
        {
            return Regex.Replace(QACore.RemoveTagMarkers(value ?? string.Empty), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Truncates by character count after collapsing, with no ellipsis; a limit of 900 keeps
        /// the first 900 characters.
        /// </summary>
        private static string CollapseWhitespace(string value, int maxLength)
        {
            var clean = NormalizeComparable(value);
            return clean.Length <= maxLength ? clean : clean.Substring(0, maxLength);
        }

        /// <summary>
        /// Missing keys and null values both read as an empty string, so callers never see null.
        /// </summary>
        private static string ReadMap(Dictionary<string, string> map, string key)
        {
            string value;
            return map != null && map.TryGetValue(key, out value) ? value ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// The value returned is trimmed; an all-blank or empty argument list gives an empty
        /// string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values ?? new string[0])
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Blank input returns the fallback. Otherwise "true"/"false" parse in any case, and "1",
        /// "yes", "y", "enabled" and one Chinese keyword mean true. Any other text, such as "0" or
        /// "no", means false.
        /// </summary>
        private static bool ParseEnabled(string value, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            bool parsed;
            if (bool.TryParse(value.Trim(), out parsed))
            {
                return parsed;
            }

            var clean = value.Trim();
            return string.Equals(clean, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(clean, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(clean, "y", StringComparison.OrdinalIgnoreCase)
                || string.Equals(clean, "enabled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(clean, "启用", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses tab as the delimiter when the line has any tab, otherwise comma. Quote characters
        /// only toggle quoting and are dropped, so `a,"b,c",d` gives ["a", "b,c", "d"]. Each cell
        /// is trimmed.
        /// </summary>
        private static List<string> SplitDelimitedLine(string line)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            var inQuote = false;
            var delimiter = (line ?? string.Empty).IndexOf('\t') >= 0 ? '\t' : ',';
            var text = line ?? string.Empty;

            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (ch == '"')
                {
                    inQuote = !inQuote;
                    continue;
                }

                if (ch == delimiter && !inQuote)
                {
                    result.Add(current.ToString().Trim());
                    current.Length = 0;
                    continue;
                }

                current.Append(ch);
            }

            // The last cell is always added, so an empty line yields one empty cell rather than an
            // empty list.
            result.Add(current.ToString().Trim());
            return result;
        }
    }
}
