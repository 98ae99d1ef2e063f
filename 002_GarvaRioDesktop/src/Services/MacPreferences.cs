using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// The app's persisted on/off and text settings (desktop, team inbox, voice), as one JSON object in
/// <c>preferences.json</c> in the app-data folder. Loaded once; reads are served from memory.
/// </summary>
internal static class MacPreferences
{
    private static readonly object Gate = new();
    private static Dictionary<string, string>? _values;

    private static string FilePath => Path.Combine(MacPaths.AppData, "preferences.json");

    public static string Get(string key, string defaultValue)
    {
        lock (Gate) return Load().TryGetValue(key, out var value) ? value : defaultValue;
    }

    public static bool GetBool(string key, bool defaultValue) => Get(key, defaultValue ? "true" : "false") == "true";

    /// <summary>
    /// Rewrites the file on every change. A failed write keeps the value for this run only.
    /// </summary>
    public static void Set(string key, string value)
    {
        lock (Gate)
        {
            var values = Load();
            values[key] = value;
            try
            {
                var temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(values));
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                File.Move(temp, FilePath, true);
            }
            catch (Exception ex)
            {
                Program.Log("[Prefs] could not save preferences: " + ex.Message);
            }
        }
    }

    public static void SetBool(string key, bool value) => Set(key, value ? "true" : "false");

    private static Dictionary<string, string> Load()
    {
        if (_values is not null) return _values;
        try
        {
            // A missing or damaged file starts from the defaults.
            _values = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                : new Dictionary<string, string>();
        }
        catch (Exception)
        {
            _values = new Dictionary<string, string>();
        }
        return _values;
    }
}
