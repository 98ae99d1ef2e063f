namespace GarvaRio.Core.Security;

/// <summary>
/// Device-level (not per-profile) storage for the last known <see cref="AccessRecord"/>,
/// read before login and while unauthenticated.
/// </summary>
public interface IAccessRecordStore
{
    /// <summary>
    /// Nullable return: callers must cope with a device that has no stored record.
    /// </summary>
    string? Read();
    void Write(string value);
    void Delete();
}
