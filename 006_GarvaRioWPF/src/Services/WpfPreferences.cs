/*
 * Keeps string settings in one JSON dictionary file, reading it into a static cache on first use
 * and rewriting the whole file on every Set. Get and Set both go through Load, so the file is read
 * at most once per process, and a missing, unreadable or malformed file leaves an empty
 * dictionary.
 */
using System.IO;
using System.Text.Json;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// Minimal persisted key/value preferences for the chat client (theme, voice settings),
    /// stored as JSON in a file under LocalAppData. Loaded once; reads are served from memory.
    /// </summary>
    internal static class WpfPreferences
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Telnotor", "prefs.json");

        private static Dictionary<string, string>? _cache;

        public static string Get(string key, string defaultValue)
            => Load().TryGetValue(key, out var value) ? value : defaultValue;

        public static void Set(string key, string value)
        {
            var values = Load();
            // The cached dictionary is changed in place before saving, so later Get calls see the
            // new value even if the write fails.
            values[key] = value;
            Save(values);
        }

        private static Dictionary<string, string> Load()
        {
            if (_cache != null) return _cache;
            try
            {
                // A file containing JSON null deserializes to null and is replaced by an empty
                // dictionary.
                _cache = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                    : new Dictionary<string, string>();
            }
            catch
            {
                _cache = new Dictionary<string, string>();
            }
            return _cache;
        }

        private static void Save(Dictionary<string, string> values)
        {
            try
            {
                string? dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
            catch
            {
                // Preferences are best-effort.
            }
        }
    }
}
