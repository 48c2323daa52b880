using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Load, save, clone, import and export of a JSON configuration file in the shared data folder
    /// (api_profiles.json, style_guides.json). normalize drops null entries after reading.
    /// </summary>
    internal static class JsonConfigFile
    {
        public static T LoadOrInitialize<T>(string path, string logTag, string noConfigError, Func<T, T> normalize) where T : class, new()
        {
            if (!File.Exists(path))
            {
                var empty = new T();
                Save(empty, path);
                return empty;
            }

            // An unreadable file is left on disk untouched, so a hand-edited file is not lost.
            T config;
            string error;
            if (!TryImportFrom(path, noConfigError, normalize, out config, out error))
            {
                LocalLogger.AppendDebugLog(logTag + " " + Path.GetFileName(path) + " unreadable: " + error);
                return new T();
            }
            return config;
        }

        public static void Save<T>(T config, string path) where T : class, new()
        {
            string error;
            if (!TryExportTo(config, path, out error))
            {
                throw new IOException(error);
            }
        }

        public static T Clone<T>(T config, Func<T, T> normalize) where T : class, new()
        {
            return normalize(JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(config ?? new T())));
        }

        public static bool TryImportFrom<T>(string path, string noConfigError, Func<T, T> normalize, out T config, out string error) where T : class
        {
            config = null;
            error = null;
            try
            {
                config = JsonConvert.DeserializeObject<T>(File.ReadAllText(path, Encoding.UTF8));
                if (config == null)
                {
                    error = noConfigError;
                    return false;
                }
                normalize(config);
                return true;
            }
            catch (Exception ex)
            {
                config = null;
                error = ex.Message;
                return false;
            }
        }

        public static bool TryExportTo<T>(T config, string path, out string error) where T : class, new()
        {
            error = null;
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, JsonConvert.SerializeObject(config ?? new T(), Formatting.Indented), Encoding.UTF8);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Profile ids compare trimmed and ignoring case.</summary>
        public static bool SameId(string a, string b)
        {
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
