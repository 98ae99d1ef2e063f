namespace GarvaRio.Core.Services;

/// <summary>
/// What a live check of the portal found.
///
/// <para>It separates a refused sign-in from no answer at all, which a <c>bool</c> could not.</para>
/// </summary>
public enum PortalCheckOutcome
{
    /// <summary>The portal answered.</summary>
    Answered,
    /// <summary>The portal answered but refused the sign-in.</summary>
    SignInRefused,
    /// <summary>No usable answer.</summary>
    Unreachable,
}
