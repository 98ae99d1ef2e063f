namespace GarvaRio.Core.Updates;

/// <summary>
/// The identifier this product uses when asking the server for a signed
/// release manifest.
/// </summary>
public static class ThisProduct
{
    /// <summary>
    /// Kept apart from DisplayName, so renaming the product in the UI leaves manifest requests
    /// unaffected.
    /// </summary>
    public const string Name = "chat";

    /// <summary>Shown to the user in any UI that names the product.</summary>
    public const string DisplayName = "GarvaRio";
}
