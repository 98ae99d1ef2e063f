namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Reads and writes the signed-in user's server-side profile preferences.
/// Every value is nullable: a property the server has never had set reads as <c>null</c> and a
/// client is expected to fall back to its own current default rather than send one back.
/// </summary>
public interface IProfilePreferencesService
{
    /// <summary>Whether read receipts are enabled, or <c>null</c> if it has never been set.</summary>
    Task<bool?> GetReadReceiptsAsync();

    /// <summary>Sends the new value and returns the value the server now holds.</summary>
    Task<bool?> SetReadReceiptsAsync(bool enabled);
}
