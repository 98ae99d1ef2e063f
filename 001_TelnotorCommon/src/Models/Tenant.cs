namespace Telnotor.Common.Models;

/// <summary>
/// The organisation a user, group or meeting belongs to. A server-side navigation entity: the
/// client reads no members of it and ignores it in the local database.
/// </summary>
public class Tenant
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
}
