namespace GarvaRio.Core.Updates;

/// <summary>
/// One verified release that the running client should be offered.
/// </summary>
/// <param name="Release">The verified manifest entry for this build/platform.</param>
/// <param name="CurrentVersion">The version actually running (carries build metadata).</param>
/// <param name="IsRequired">True when the notice is critical and cannot be dismissed.</param>
public sealed record UpdateOffer(ReleaseEntry Release, string CurrentVersion, bool IsRequired);
