/*
 * A serializable record of the app-lock settings and counters; the attribute on each property
 * fixes its JSON key, so a property can be renamed without breaking stored data, but changing a
 * key string would make existing data read back as defaults.
 */
using System.Text.Json;

namespace GarvaRio.Core.Security;

/// <summary>
/// Persisted app-lock state: the PIN hash, failed attempts and any lockout.
/// </summary>
public sealed class AppLockState
{
    [System.Text.Json.Serialization.JsonPropertyName("hash")]
    public string PinHash { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("salt")]
    public string Salt { get; set; } = string.Empty;

    /// <summary>
    /// A stored document without this key keeps 210000 after deserializing, because
    /// System.Text.Json leaves absent properties at their initializer.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("iterations")]
    public int Iterations { get; set; } = 210000;

    [System.Text.Json.Serialization.JsonPropertyName("failedAttempts")]
    public int FailedAttempts { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("lockedUntilUtc")]
    public DateTime? LockedUntilUtc { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("tampered")]
    public bool Tampered { get; set; }

    /// <summary>
    /// Defaults to the moment the object is constructed, not when it is saved; a loaded document
    /// holding the key replaces it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("updatedUtc")]
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Defaults to on when the key is absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("biometricsEnabled")]
    public bool BiometricsEnabled { get; set; } = true;
}
