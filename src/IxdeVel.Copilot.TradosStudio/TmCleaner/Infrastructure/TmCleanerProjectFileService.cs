/*
 * Reads and writes a project stored as one JSON object with snake_case keys, and turns it into a
 * TmCleanerProjectModel and back. Loading reads raw bytes and decodes them by trying UTF-8 and
 * then GB18030. It then parses the root object and reads each key with type checks and defaults.
 * Paths are resolved against the project file's folder, missing files may be repaired, numbers are
 * clamped, and each primary TM or TB path is kept in step with its list. Saving runs the same
 * normalization without repair, stamps the current format version and writes indented UTF-8 with
 * no byte order mark; both paths end in ValidateProject, and the class keeps no state beyond its
 * constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// Project JSON v1 file service for TmCleaner.
    /// </summary>
    public sealed class TmCleanerProjectFileService : ITmCleanerProjectService
    {
        /// <summary>
        /// Fallbacks used both when a key is missing and when a stored or in-memory value fails its
        /// range check: batch size, concurrency and timeout must be above zero, while offsets and
        /// retries may be zero.
        /// </summary>
        private const int DefaultBatchSize = 50;
        private const int DefaultNextOffset = 0;
        private const int DefaultMaxConcurrency = 20;
        private const int DefaultTimeoutSeconds = 60;
        private const int DefaultMaxRetries = 3;
        /// <summary>
        /// Format version written on every save; loading also overwrites any version read from the
        /// file with this value.
        /// </summary>
        private const int CurrentVersion = 1;
        /// <summary>
        /// Used only when the base_url key is absent; an explicit JSON null still yields an empty
        /// string.
        /// </summary>
        private const string DefaultBaseUrl = "https://api.openai.com/v1";

        /// <summary>
        /// Turns a project file into a model and throws TmCleanerProjectFileException when the file
        /// is missing, unreadable, undecodable, not a JSON object, or has a key of the wrong type.
        /// </summary>
        public TmCleanerProjectModel LoadProject(string projectFilePath)
        {
            string normalizedProjectPath = NormalizeProjectFilePath(projectFilePath);
            if (!File.Exists(normalizedProjectPath))
            {
                throw new TmCleanerProjectFileException("Project file does not exist: " + normalizedProjectPath);
            }

            JObject root = ReadProjectRoot(normalizedProjectPath);
            string projectDirectory = GetParentDirectory(normalizedProjectPath);

            // BuildProjectModel already resolves paths, but the steps after it repair missing
            // files, clamp values and fill any null collections, so their order matters.
            TmCleanerProjectModel model = BuildProjectModel(root, normalizedProjectPath, projectDirectory);
            // Passing true lets a missing TM or TB file be swapped for the single file with the
            // same extension in the project folder.
            NormalizePaths(model, projectDirectory, true);
            NormalizeOffsets(model);
            // Run again after repair, because repair can turn two different missing entries into
            // the same file, which must then collapse into one list entry.
            SyncLegacySingleAndListPaths(model);

            // Warnings about empty or missing files do not stop the load; only entries in Errors
            // do.
            TmCleanerProjectValidationResult validation = ValidateProject(model);
            if (!validation.IsValid)
            {
                throw new TmCleanerProjectFileException(
                    "Project validation failed: " + string.Join(" | ", validation.Errors.ToArray()));
            }

            return model;
        }

        /// <summary>
        /// Writes the model back to the path in its ProjectPath, after normalizing the model in
        /// place; the caller's object is changed even if validation then throws.
        /// </summary>
        public void SaveProject(TmCleanerProjectModel projectModel)
        {
            if (projectModel == null)
            {
                throw new TmCleanerProjectFileException("Project model cannot be null.");
            }

            string normalizedProjectPath = NormalizeProjectFilePath(projectModel.ProjectPath);
            string projectDirectory = GetParentDirectory(normalizedProjectPath);

            projectModel.ProjectPath = normalizedProjectPath;
            // Repair is off here, so a missing file keeps the path the caller set and only
            // produces a validation warning.
            NormalizePaths(projectModel, projectDirectory, false);
            NormalizeOffsets(projectModel);
            SyncLegacySingleAndListPaths(projectModel);
            projectModel.Version = CurrentVersion;

            TmCleanerProjectValidationResult validation = ValidateProject(projectModel);
            if (!validation.IsValid)
            {
                throw new TmCleanerProjectFileException(
                    "Project validation failed: " + string.Join(" | ", validation.Errors.ToArray()));
            }

            JObject output = BuildProjectJson(projectModel);
            string outputText = output.ToString(Formatting.Indented);
            string projectOutputDir = GetParentDirectory(normalizedProjectPath);
            if (!string.IsNullOrWhiteSpace(projectOutputDir))
            {
                Directory.CreateDirectory(projectOutputDir);
            }

            // The false argument overwrites any existing file, and UTF8Encoding(false) leaves out
            // the byte order mark.
            using (StreamWriter writer = new StreamWriter(normalizedProjectPath, false, new UTF8Encoding(false)))
            {
                writer.Write(outputText);
            }
        }

        /// <summary>
        /// Sorts problems into Errors, which make the model invalid, and Warnings, which do not.
        /// Errors only report null lists, maps or metadata; empty or missing files give warnings.
        /// Each list entry is labelled by its key and an invariant-culture index, such as
        /// sdltm_paths[2].
        /// </summary>
        public TmCleanerProjectValidationResult ValidateProject(TmCleanerProjectModel projectModel)
        {
            TmCleanerProjectValidationResult result = new TmCleanerProjectValidationResult();

            // A null model returns at once with one error, so none of the later checks touch it.
            if (projectModel == null)
            {
                result.IsValid = false;
                result.Errors.Add("Project model is null.");
                return result;
            }

            if (projectModel.SdltmPaths == null)
            {
                result.Errors.Add("sdltm_paths must be a list.");
            }

            if (projectModel.TermPaths == null)
            {
                result.Errors.Add("term_paths must be a list.");
            }

            if (projectModel.NextOffsets == null)
            {
                result.Errors.Add("next_offsets must be an object map.");
            }

            if (projectModel.TmNameOffsets == null)
            {
                result.Errors.Add("tm_name_offsets must be an object map.");
            }

            if (projectModel.Metadata == null)
            {
                result.Errors.Add("metadata must be an object.");
            }

            // The primary paths are checked here and again as list entries, since Sync puts each
            // primary path into its list; a missing primary file can therefore warn twice.
            if (string.IsNullOrWhiteSpace(projectModel.SdltmPath))
            {
                result.Warnings.Add("Primary TM path is empty.");
            }
            else if (!File.Exists(projectModel.SdltmPath))
            {
                result.Warnings.Add("Primary TM path does not exist and auto-fix was not applied: " + projectModel.SdltmPath);
            }

            if (string.IsNullOrWhiteSpace(projectModel.TermPath))
            {
                result.Warnings.Add("Primary TB path is empty.");
            }
            else if (!File.Exists(projectModel.TermPath))
            {
                result.Warnings.Add("Primary TB path does not exist and auto-fix was not applied: " + projectModel.TermPath);
            }

            if (projectModel.SdltmPaths != null)
            {
                for (int i = 0; i < projectModel.SdltmPaths.Count; i++)
                {
                    ValidatePathWarning(
                        projectModel.SdltmPaths[i],
                        "sdltm_paths[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                        result);
                }
            }

            if (projectModel.TermPaths != null)
            {
                for (int i = 0; i < projectModel.TermPaths.Count; i++)
                {
                    ValidatePathWarning(
                        projectModel.TermPaths[i],
                        "term_paths[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                        result);
                }
            }

            // IsValid depends only on Errors, whatever the number of warnings.
            result.IsValid = result.Errors.Count == 0;
            return result;
        }

        /// <summary>
        /// Adds at most one warning for a list entry: blank entries are reported as empty and are
        /// not checked on disk.
        /// </summary>
        private static void ValidatePathWarning(
            string path,
            string fieldName,
            TmCleanerProjectValidationResult result)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                result.Warnings.Add(fieldName + " is empty.");
                return;
            }

            if (!File.Exists(path))
            {
                result.Warnings.Add(fieldName + " does not exist and auto-fix was not applied: " + path);
            }
        }

        /// <summary>
        /// Each stage wraps its failure in TmCleanerProjectFileException with the file path,
        /// keeping the first cause as the inner exception for read and parse errors.
        /// </summary>
        private static JObject ReadProjectRoot(string projectFilePath)
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(projectFilePath);
            }
            catch (Exception ex)
            {
                throw new TmCleanerProjectFileException("Failed to read project file: " + projectFilePath, ex);
            }

            string jsonText = DecodeProjectText(bytes, projectFilePath);

            JToken token;
            try
            {
                token = JToken.Parse(jsonText);
            }
            catch (JsonException ex)
            {
                throw new TmCleanerProjectFileException("Invalid JSON in project file: " + projectFilePath, ex);
            }

            // A file holding a JSON array or a bare value parses fine but is rejected here,
            // because every reader below expects named properties.
            if (token.Type != JTokenType.Object)
            {
                throw new TmCleanerProjectFileException("Project root JSON node must be an object.");
            }

            return (JObject)token;
        }

        /// <summary>
        /// Returns the text from the first encoding that decodes the whole byte array without an
        /// error. The UTF-8 attempts are strict (second constructor argument true), so invalid byte
        /// sequences raise DecoderFallbackException and move on to the next attempt. If every
        /// attempt fails, the error names each one with its message.
        /// </summary>
        private static string DecodeProjectText(byte[] bytes, string projectFilePath)
        {
            // The list is built before any attempt is made, so the GB18030 lookup below runs on
            // every load, even when UTF-8 succeeds.
            List<EncodingAttempt> attempts = new List<EncodingAttempt>
            {
                new EncodingAttempt(new UTF8Encoding(true, true), "utf-8-sig"),
                new EncodingAttempt(new UTF8Encoding(false, true), "utf-8"),
                new EncodingAttempt(GetGb18030Encoding(), "gb18030")
            };

            List<string> decodeErrors = new List<string>();
            for (int i = 0; i < attempts.Count; i++)
            {
                try
                {
                    string text = attempts[i].Encoding.GetString(bytes);
                    // GetString keeps a leading byte order mark as the character U+FEFF; it is
                    // removed so the text begins with the JSON itself.
                    if (text.Length > 0 && text[0] == '\uFEFF')
                    {
                        text = text.Substring(1);
                    }

                    return text;
                }
                catch (DecoderFallbackException ex)
                {
                    decodeErrors.Add(attempts[i].Name + ": " + ex.Message);
                }
            }

            throw new TmCleanerProjectFileException(
                "Unable to decode project file '" + projectFilePath + "' with utf-8-sig, utf-8, or gb18030. Details: " +
                string.Join(" | ", decodeErrors.ToArray()));
        }

        /// <summary>
        /// On runtimes where GB18030 is not built in, GetEncoding throws ArgumentException; the
        /// provider is then registered and the lookup tried once more, and that second lookup is
        /// not caught here.
        /// </summary>
        private static Encoding GetGb18030Encoding()
        {
            try
            {
                return Encoding.GetEncoding("GB18030");
            }
            catch (ArgumentException)
            {
                TryRegisterCodePagesEncodingProvider();
                return Encoding.GetEncoding("GB18030");
            }
        }

        /// <summary>
        /// Loads the code-pages provider by name through reflection, so no compile-time reference
        /// to its assembly is needed. Any missing type, missing property or exception just returns
        /// without registering. Encoding.RegisterProvider affects the whole process, not just this
        /// class.
        /// </summary>
        private static void TryRegisterCodePagesEncodingProvider()
        {
            try
            {
                // The false argument makes GetType return null instead of throwing when the
                // assembly cannot be found.
                Type providerType = Type.GetType(
                    "System.Text.CodePagesEncodingProvider, System.Text.Encoding.CodePages",
                    false);
                if (providerType == null)
                {
                    return;
                }

                PropertyInfo instanceProperty = providerType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                if (instanceProperty == null)
                {
                    return;
                }

                EncodingProvider provider = instanceProperty.GetValue(null, null) as EncodingProvider;
                if (provider != null)
                {
                    Encoding.RegisterProvider(provider);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps each JSON key onto the model. Relative paths are resolved against the project
        /// folder, and numbers out of range are replaced by their defaults. For example, batch_size
        /// 0 or -5 becomes 50, next_offset -1 becomes 0, and max_retries 0 stays 0.
        /// </summary>
        private static TmCleanerProjectModel BuildProjectModel(JObject root, string projectFilePath, string projectDirectory)
        {
            TmCleanerProjectModel model = new TmCleanerProjectModel();

            string rawProjectPath = ReadString(root, "project_path");
            // The path of the file actually opened is always used. The stored project_path is
            // still read, so a non-string value fails the load as before.
            model.ProjectPath = ResolvePath(projectFilePath, projectDirectory);
            // Primary and list paths are resolved separately here and joined by the Sync call at
            // the end of this method.
            model.SdltmPath = ResolvePath(ReadString(root, "sdltm_path"), projectDirectory);
            model.TermPath = ResolvePath(ReadString(root, "term_path"), projectDirectory);
            model.SdltmPaths = ResolvePathList(ReadStringList(root, "sdltm_paths"), projectDirectory);
            model.TermPaths = ResolvePathList(ReadStringList(root, "term_paths"), projectDirectory);
            model.BaseUrl = ReadString(root, "base_url", DefaultBaseUrl);
            model.ApiKey = ReadString(root, "api_key");
            model.ModelName = ReadString(root, "model_name");
            model.BatchSize = NormalizePositive(ReadInt(root, "batch_size", DefaultBatchSize), DefaultBatchSize);
            model.NextOffset = NormalizeNonNegative(ReadInt(root, "next_offset", DefaultNextOffset), DefaultNextOffset);
            model.NextOffsets = ReadOffsetMap(root, "next_offsets", false);
            model.TmNameOffsets = ReadOffsetMap(root, "tm_name_offsets", true);
            // only_show_errors defaults to true when the key is absent or null.
            model.OnlyShowErrors = ReadBool(root, "only_show_errors", true);
            model.MaxConcurrency = NormalizePositive(ReadInt(root, "max_concurrency", DefaultMaxConcurrency), DefaultMaxConcurrency);
            model.TimeoutSeconds = NormalizePositive(ReadInt(root, "timeout_seconds", DefaultTimeoutSeconds), DefaultTimeoutSeconds);
            model.MaxRetries = NormalizeNonNegative(ReadInt(root, "max_retries", DefaultMaxRetries), DefaultMaxRetries);
            model.Metadata = ReadMetadata(root, "metadata");
            // The version read here is kept only by callers of this helper; LoadProject later
            // replaces it with CurrentVersion.
            model.Version = NormalizePositive(ReadInt(root, "version", CurrentVersion), CurrentVersion);
            SyncLegacySingleAndListPaths(model);

            return model;
        }

        private static string ReadString(JObject root, string key)
        {
            return ReadString(root, key, string.Empty);
        }

        /// <summary>
        /// A missing key gives the default, but an explicit JSON null gives an empty string. Any
        /// non-string value, including numbers and booleans, throws instead of being converted.
        /// </summary>
        private static string ReadString(JObject root, string key, string defaultValueWhenMissing)
        {
            JToken token = root[key];
            if (token == null)
            {
                return defaultValueWhenMissing ?? string.Empty;
            }

            if (token.Type == JTokenType.Null)
            {
                return string.Empty;
            }

            if (token.Type != JTokenType.String)
            {
                throw new TmCleanerProjectFileException("Property '" + key + "' must be a string.");
            }

            return token.Value<string>() ?? string.Empty;
        }

        /// <summary>
        /// A missing or null key gives an empty list. Null items and blank strings are dropped,
        /// while any other non-string item fails the whole load.
        /// </summary>
        private static List<string> ReadStringList(JObject root, string key)
        {
            JToken token = root[key];
            List<string> values = new List<string>();
            if (token == null || token.Type == JTokenType.Null)
            {
                return values;
            }

            if (token.Type != JTokenType.Array)
            {
                throw new TmCleanerProjectFileException("Property '" + key + "' must be an array.");
            }

            JArray array = (JArray)token;
            for (int i = 0; i < array.Count; i++)
            {
                JToken item = array[i];
                if (item == null || item.Type == JTokenType.Null)
                {
                    continue;
                }

                if (item.Type != JTokenType.String)
                {
                    throw new TmCleanerProjectFileException("Property '" + key + "' must contain only strings.");
                }

                string text = item.Value<string>();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    values.Add(text);
                }
            }

            return values;
        }

        /// <summary>
        /// Accepts JSON integers, floats truncated toward zero, and strings in invariant integer
        /// form. For example, 12.9 gives 12, -0.5 gives 0, and " 42 " gives 42 because
        /// NumberStyles.Integer allows surrounding white space. "4.2", booleans, arrays and objects
        /// throw. Missing or null values return the default.
        /// </summary>
        private static int ReadInt(JObject root, string key, int defaultValue)
        {
            JToken token = root[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            if (token.Type == JTokenType.Integer)
            {
                return token.Value<int>();
            }

            if (token.Type == JTokenType.Float)
            {
                double doubleValue = token.Value<double>();
                if (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
                {
                    throw new TmCleanerProjectFileException("Property '" + key + "' must be a finite integer.");
                }

                return Convert.ToInt32(Math.Truncate(doubleValue), CultureInfo.InvariantCulture);
            }

            if (token.Type == JTokenType.String)
            {
                int parsed;
                if (int.TryParse(token.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                {
                    return parsed;
                }
            }

            throw new TmCleanerProjectFileException("Property '" + key + "' must be an integer.");
        }

        /// <summary>
        /// Accepts a JSON boolean or a string that bool.TryParse reads, such as "True" or "false"
        /// in any letter case. Numbers such as 0 or 1 throw.
        /// </summary>
        private static bool ReadBool(JObject root, string key, bool defaultValue)
        {
            JToken token = root[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            if (token.Type == JTokenType.Boolean)
            {
                return token.Value<bool>();
            }

            bool parsed;
            if (token.Type == JTokenType.String && bool.TryParse(token.Value<string>(), out parsed))
            {
                return parsed;
            }

            throw new TmCleanerProjectFileException("Property '" + key + "' must be a boolean.");
        }

        /// <summary>
        /// Reads a JSON object of name-to-integer pairs, skipping names that are blank after
        /// trimming and replacing negative values with 0. The dictionary ignores case, so names
        /// differing only in case collide and the later value wins. Without case folding the first
        /// spelling is kept as the key: {"A.sdltm": 5, "a.sdltm": 9} becomes {"A.sdltm": 9}. With
        /// case folding keys are stored in lower case.
        /// </summary>
        private static Dictionary<string, int> ReadOffsetMap(JObject root, string key, bool caseFoldKeys)
        {
            Dictionary<string, int> values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            JToken token = root[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return values;
            }

            if (token.Type != JTokenType.Object)
            {
                throw new TmCleanerProjectFileException("Property '" + key + "' must be an object map.");
            }

            JObject objectToken = (JObject)token;
            foreach (JProperty property in objectToken.Properties())
            {
                string propertyName = property.Name ?? string.Empty;
                string mapKey = propertyName.Trim();
                if (mapKey.Length == 0)
                {
                    continue;
                }

                if (caseFoldKeys)
                {
                    mapKey = mapKey.ToLowerInvariant();
                }

                // Error messages use the untrimmed property name, so they match the JSON as
                // written.
                int tokenValue = ReadIntToken(property.Value, key + "." + propertyName, DefaultNextOffset);
                values[mapKey] = NormalizeNonNegative(tokenValue, DefaultNextOffset);
            }

            return values;
        }

        /// <summary>
        /// Same conversion rules as ReadInt, applied to a value already taken from a map instead of
        /// looked up by key.
        /// </summary>
        private static int ReadIntToken(JToken token, string key, int defaultValue)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            if (token.Type == JTokenType.Integer)
            {
                return token.Value<int>();
            }

            if (token.Type == JTokenType.Float)
            {
                double floatValue = token.Value<double>();
                if (double.IsNaN(floatValue) || double.IsInfinity(floatValue))
                {
                    throw new TmCleanerProjectFileException("Property '" + key + "' must be a finite integer.");
                }

                return Convert.ToInt32(Math.Truncate(floatValue), CultureInfo.InvariantCulture);
            }

            if (token.Type == JTokenType.String)
            {
                int parsedValue;
                if (int.TryParse(token.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedValue))
                {
                    return parsedValue;
                }
            }

            throw new TmCleanerProjectFileException("Property '" + key + "' must be an integer.");
        }

        /// <summary>
        /// Missing or null metadata becomes an empty object; any other non-object value throws.
        /// </summary>
        private static JObject ReadMetadata(JObject root, string key)
        {
            JToken token = root[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return new JObject();
            }

            if (token.Type != JTokenType.Object)
            {
                throw new TmCleanerProjectFileException("Property '" + key + "' must be an object.");
            }

            // The clone gives the model its own metadata tree, detached from the parsed root.
            return (JObject)((JObject)token).DeepClone();
        }

        /// <summary>
        /// The project path is only resolved, never repaired; primary paths and list entries are
        /// resolved and, when allowed, repaired one by one.
        /// </summary>
        private static void NormalizePaths(TmCleanerProjectModel model, string projectDirectory, bool allowAutoRepair)
        {
            model.ProjectPath = ResolvePath(model.ProjectPath, projectDirectory);
            model.SdltmPath = NormalizePathWithRepair(model.SdltmPath, projectDirectory, allowAutoRepair);
            model.TermPath = NormalizePathWithRepair(model.TermPath, projectDirectory, allowAutoRepair);
            model.SdltmPaths = NormalizePathListWithRepair(model.SdltmPaths, projectDirectory, allowAutoRepair);
            model.TermPaths = NormalizePathListWithRepair(model.TermPaths, projectDirectory, allowAutoRepair);
        }

        /// <summary>
        /// Repair is tried only when it is allowed, the resolved path is not blank and no file
        /// exists there; if repair finds no match, the resolved path is returned unchanged.
        /// </summary>
        private static string NormalizePathWithRepair(string path, string projectDirectory, bool allowAutoRepair)
        {
            string normalized = ResolvePath(path, projectDirectory);
            if (!allowAutoRepair || string.IsNullOrWhiteSpace(normalized) || File.Exists(normalized))
            {
                return normalized;
            }

            string repaired;
            if (TryRepairPathBySuffix(projectDirectory, normalized, out repaired))
            {
                return repaired;
            }

            return normalized;
        }

        /// <summary>
        /// Builds a new list; entries that resolve to blank are dropped, so the result holds no
        /// empty strings.
        /// </summary>
        private static List<string> NormalizePathListWithRepair(List<string> paths, string projectDirectory, bool allowAutoRepair)
        {
            List<string> normalized = new List<string>();
            if (paths == null)
            {
                return normalized;
            }

            for (int i = 0; i < paths.Count; i++)
            {
                string normalizedPath = NormalizePathWithRepair(paths[i], projectDirectory, allowAutoRepair);
                if (string.IsNullOrWhiteSpace(normalizedPath))
                {
                    continue;
                }

                normalized.Add(normalizedPath);
            }

            return normalized;
        }

        /// <summary>
        /// Keeps each primary path and its list consistent. Lists are deduplicated, an empty
        /// primary takes the first list entry, and a primary missing from its list is inserted at
        /// the front. With primary "c" and list ["a", "A", "b"], the result is ["c", "a", "b"]. The
        /// second dedupe matters when the primary carries spaces: " a" is not found in ["a"], so it
        /// is inserted, and the dedupe then trims it and drops the later duplicate.
        /// </summary>
        private static void SyncLegacySingleAndListPaths(TmCleanerProjectModel model)
        {
            if (model.SdltmPaths == null)
            {
                model.SdltmPaths = new List<string>();
            }

            if (model.TermPaths == null)
            {
                model.TermPaths = new List<string>();
            }

            // Deduping first ensures that the fallback primary taken from index 0 is a trimmed,
            // non-blank entry.
            NormalizeAndDedupe(model.SdltmPaths);
            NormalizeAndDedupe(model.TermPaths);

            if (string.IsNullOrWhiteSpace(model.SdltmPath) && model.SdltmPaths.Count > 0)
            {
                model.SdltmPath = model.SdltmPaths[0];
            }

            if (string.IsNullOrWhiteSpace(model.TermPath) && model.TermPaths.Count > 0)
            {
                model.TermPath = model.TermPaths[0];
            }

            if (!string.IsNullOrWhiteSpace(model.SdltmPath) && !ContainsPath(model.SdltmPaths, model.SdltmPath))
            {
                model.SdltmPaths.Insert(0, model.SdltmPath);
            }

            if (!string.IsNullOrWhiteSpace(model.TermPath) && !ContainsPath(model.TermPaths, model.TermPath))
            {
                model.TermPaths.Insert(0, model.TermPath);
            }

            NormalizeAndDedupe(model.SdltmPaths);
            NormalizeAndDedupe(model.TermPaths);
        }

        /// <summary>
        /// Changes the list in place, so the model keeps the same list object. Entries are trimmed,
        /// blanks are dropped and case-insensitive duplicates are removed, keeping the first
        /// spelling and the original order.
        /// </summary>
        private static void NormalizeAndDedupe(List<string> values)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> normalized = new List<string>();
            for (int i = 0; i < values.Count; i++)
            {
                string value = values[i];
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                string trimmed = value.Trim();
                if (seen.Add(trimmed))
                {
                    normalized.Add(trimmed);
                }
            }

            values.Clear();
            values.AddRange(normalized);
        }

        /// <summary>
        /// Exact comparison apart from letter case; neither side is trimmed, unlike in
        /// NormalizeAndDedupe.
        /// </summary>
        private static bool ContainsPath(List<string> values, string value)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (string.Equals(values[i], value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the same range rules as loading to values that callers may have set in memory,
        /// and replaces any null map or metadata with an empty one, which keeps ValidateProject
        /// from reporting errors.
        /// </summary>
        private static void NormalizeOffsets(TmCleanerProjectModel model)
        {
            model.BatchSize = NormalizePositive(model.BatchSize, DefaultBatchSize);
            model.NextOffset = NormalizeNonNegative(model.NextOffset, DefaultNextOffset);
            model.MaxConcurrency = NormalizePositive(model.MaxConcurrency, DefaultMaxConcurrency);
            model.TimeoutSeconds = NormalizePositive(model.TimeoutSeconds, DefaultTimeoutSeconds);
            model.MaxRetries = NormalizeNonNegative(model.MaxRetries, DefaultMaxRetries);
            model.Version = CurrentVersion;

            if (model.NextOffsets == null)
            {
                model.NextOffsets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            }

            if (model.TmNameOffsets == null)
            {
                model.TmNameOffsets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            }

            model.NextOffsets = NormalizeOffsetMap(model.NextOffsets, false);
            model.TmNameOffsets = NormalizeOffsetMap(model.TmNameOffsets, true);

            if (model.Metadata == null)
            {
                model.Metadata = new JObject();
            }
        }

        /// <summary>
        /// Always returns a new dictionary with a case-insensitive comparer, whatever comparer the
        /// source used; keys are trimmed, blank keys are dropped, negative values become 0, and on
        /// a case collision the value enumerated last wins.
        /// </summary>
        private static Dictionary<string, int> NormalizeOffsetMap(Dictionary<string, int> source, bool caseFoldKeys)
        {
            Dictionary<string, int> normalized = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, int> pair in source)
            {
                string key = pair.Key ?? string.Empty;
                key = key.Trim();
                if (key.Length == 0)
                {
                    continue;
                }

                if (caseFoldKeys)
                {
                    key = key.ToLowerInvariant();
                }

                normalized[key] = NormalizeNonNegative(pair.Value, DefaultNextOffset);
            }

            return normalized;
        }

        /// <summary>
        /// Matches only by extension, not by file name. It searches the top level of the project
        /// folder for files with the same extension and uses the result only if exactly one file is
        /// found. For example, a missing D:\old\main.sdltm becomes C:\proj\x.sdltm when x.sdltm is
        /// the only .sdltm file in C:\proj; with none or two matches the path stays as it was.
        /// </summary>
        private static bool TryRepairPathBySuffix(string projectDirectory, string unresolvedPath, out string repairedPath)
        {
            repairedPath = unresolvedPath;
            if (string.IsNullOrWhiteSpace(projectDirectory) || !Directory.Exists(projectDirectory))
            {
                return false;
            }

            string extension = Path.GetExtension(unresolvedPath);
            if (string.IsNullOrWhiteSpace(extension))
            {
                return false;
            }

            string[] files;
            try
            {
                files = Directory.GetFiles(projectDirectory, "*" + extension, SearchOption.TopDirectoryOnly);
            }
            catch
            {
                return false;
            }

            if (files.Length == 1)
            {
                repairedPath = files[0];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves each entry without repair and drops any that come out blank.
        /// </summary>
        private static List<string> ResolvePathList(List<string> source, string projectDirectory)
        {
            List<string> resolved = new List<string>();
            if (source == null)
            {
                return resolved;
            }

            for (int i = 0; i < source.Count; i++)
            {
                string resolvedPath = ResolvePath(source[i], projectDirectory);
                if (string.IsNullOrWhiteSpace(resolvedPath))
                {
                    continue;
                }

                resolved.Add(resolvedPath);
            }

            return resolved;
        }

        /// <summary>
        /// Returns an absolute, normalized path, or an empty string for blank input. Relative paths
        /// are joined to the project folder, so with folder C:\proj the value "tm\..\main.sdltm"
        /// gives C:\proj\main.sdltm. With no folder they resolve against the process's current
        /// directory. Invalid path characters or formats are rethrown as
        /// TmCleanerProjectFileException.
        /// </summary>
        private static string ResolvePath(string pathValue, string projectDirectory)
        {
            if (string.IsNullOrWhiteSpace(pathValue))
            {
                return string.Empty;
            }

            string trimmed = pathValue.Trim();
            try
            {
                if (Path.IsPathRooted(trimmed))
                {
                    return Path.GetFullPath(trimmed);
                }

                if (string.IsNullOrWhiteSpace(projectDirectory))
                {
                    return Path.GetFullPath(trimmed);
                }

                return Path.GetFullPath(Path.Combine(projectDirectory, trimmed));
            }
            catch (Exception ex)
            {
                throw new TmCleanerProjectFileException("Invalid path value: " + pathValue, ex);
            }
        }

        /// <summary>
        /// A relative project path is resolved against the process's current directory, since there
        /// is no other base.
        /// </summary>
        private static string NormalizeProjectFilePath(string projectFilePath)
        {
            if (string.IsNullOrWhiteSpace(projectFilePath))
            {
                throw new TmCleanerProjectFileException("Project file path cannot be empty.");
            }

            try
            {
                return Path.GetFullPath(projectFilePath.Trim());
            }
            catch (Exception ex)
            {
                throw new TmCleanerProjectFileException("Invalid project file path: " + projectFilePath, ex);
            }
        }

        /// <summary>
        /// Path.GetDirectoryName returns null for a root path such as C:\, which becomes an empty
        /// string here; callers treat that as no folder.
        /// </summary>
        private static string GetParentDirectory(string path)
        {
            string directory = Path.GetDirectoryName(path);
            return directory ?? string.Empty;
        }

        /// <summary>
        /// Writes every key in a fixed order, replacing null strings with empty ones and null lists
        /// or maps with empty ones. The version is always CurrentVersion, and metadata is cloned so
        /// the model's own object is not moved into the output tree.
        /// </summary>
        private static JObject BuildProjectJson(TmCleanerProjectModel model)
        {
            return new JObject
            {
                ["project_path"] = model.ProjectPath ?? string.Empty,
                ["sdltm_path"] = model.SdltmPath ?? string.Empty,
                ["term_path"] = model.TermPath ?? string.Empty,
                ["sdltm_paths"] = new JArray(model.SdltmPaths ?? new List<string>()),
                ["term_paths"] = new JArray(model.TermPaths ?? new List<string>()),
                ["base_url"] = model.BaseUrl ?? string.Empty,
                ["api_key"] = model.ApiKey ?? string.Empty,
                ["model_name"] = model.ModelName ?? string.Empty,
                ["batch_size"] = model.BatchSize,
                ["next_offset"] = model.NextOffset,
                ["next_offsets"] = JObject.FromObject(model.NextOffsets ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)),
                ["tm_name_offsets"] = JObject.FromObject(model.TmNameOffsets ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)),
                ["only_show_errors"] = model.OnlyShowErrors,
                ["max_concurrency"] = model.MaxConcurrency,
                ["timeout_seconds"] = model.TimeoutSeconds,
                ["max_retries"] = model.MaxRetries,
                ["metadata"] = model.Metadata == null ? new JObject() : (JObject)model.Metadata.DeepClone(),
                ["version"] = CurrentVersion
            };
        }

        /// <summary>
        /// Zero counts as out of range here: 0 and -3 both give the default, 7 stays 7.
        /// </summary>
        private static int NormalizePositive(int value, int defaultValue)
        {
            if (value > 0)
            {
                return value;
            }

            return defaultValue;
        }

        /// <summary>
        /// Only negatives are replaced, so 0 is kept, as for a first offset or for disabled
        /// retries.
        /// </summary>
        private static int NormalizeNonNegative(int value, int defaultValue)
        {
            if (value >= 0)
            {
                return value;
            }

            return defaultValue;
        }

        /// <summary>
        /// Pairs an encoding with the label that DecodeProjectText puts into its error message.
        /// </summary>
        private sealed class EncodingAttempt
        {
            public EncodingAttempt(Encoding encoding, string name)
            {
                Encoding = encoding;
                Name = name;
            }

            public Encoding Encoding { get; private set; }
            public string Name { get; private set; }
        }
    }
}
