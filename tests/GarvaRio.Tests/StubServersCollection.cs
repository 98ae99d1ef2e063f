using Xunit;

namespace GarvaRio.Tests;

/// <summary>
/// Test classes that point the process-wide SignalRChatService.ApiBaseUrl at their own stand-in run
/// one after another, never side by side, with LocalApplicationData in a scratch folder
/// (<see cref="ScratchDataHome"/>).
/// </summary>
[CollectionDefinition(Name)]
public sealed class StubServersCollection : ICollectionFixture<ScratchDataHome>
{
    public const string Name = "Stand-in servers";
}
