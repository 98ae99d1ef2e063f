using Xunit;

namespace GarvaRio.Tests;

/// <summary>
/// Test classes that point the process-wide SignalRChatService.ApiBaseUrl at their own stand-in run
/// one after another, never side by side.
/// </summary>
[CollectionDefinition(Name)]
public sealed class StubServersCollection
{
    public const string Name = "Stand-in servers";
}
