namespace GarvaRio.Core.Services;

/// <summary>
/// The most recent registration verdict confirmed for
/// <see cref="Subject"/>.
/// </summary>
/// <param name="Subject">
/// The user this verdict is about.
/// </param>
public sealed record LastVerifiedRegistration(
    string Subject,
    bool IsRegistered,
    bool IsActive,
    PortalAccessLevel AccessLevel,
    DateTimeOffset? ReadOnlyUntil,
    DateTime VerifiedUtc);
