// Stand-in for Material.Avalonia's Material.Colors.PrimaryColor (the package is not served here).
namespace Material.Colors;

/// <summary>The Material palette colours App.axaml picks as the primary colour.</summary>
public enum PrimaryColor
{
    Blue,
}
