namespace GarvaRio.Core.Services;

/// <summary>How a feature is presented.</summary>
public enum FeatureMode
{
    /// <summary>
    /// Hidden is member zero, so an unset FeatureMode hides the feature.
    /// </summary>
    Hidden,  // absent: no dead buttons
    Upsell,  // visible, with a plain message and a button to request it
    Enabled, // active
}
