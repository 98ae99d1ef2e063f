// Stand-in for Material.Avalonia's Material.Colors.SecondaryColor (the package is not served here).
namespace Material.Colors;

/// <summary>The Material palette colours App.axaml picks as the secondary colour.</summary>
public enum SecondaryColor
{
    LightBlue,
}
