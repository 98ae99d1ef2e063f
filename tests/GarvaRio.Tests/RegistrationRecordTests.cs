using GarvaRio.Core.Security;
using GarvaRio.Core.Services;
using GarvaRio.Stubs.Servers;
using Xunit;

namespace GarvaRio.Tests;

/// <summary>
/// The registration gate's fuller form against the portal stand-in: a verdict the portal confirmed is
/// recorded, and only that person's sign-in is judged on it while the portal cannot answer.
/// </summary>
public class RegistrationRecordTests : IAsyncLifetime
{
    private RunningStubServers _servers = null!;

    public async Task InitializeAsync()
    {
        StubSignIn.UseFollowRedirectsBrowser();
        _servers = await StubServers.StartAsync(new StubServerOptions());
    }

    public async Task DisposeAsync() => await _servers.DisposeAsync();

    [Fact]
    public async Task UnreachablePortal_AdmitsReadOnlyOnlyTheSubjectItLastConfirmed_UntilItAnswersAgain()
    {
        var daniel = _servers.Users.Users[3];
        var tokens = await StubSignIn.AsAsync(_servers, daniel);
        var record = new MemoryRecord();
        var subject = daniel.Id.ToString();
        // Nothing listens on port 1 of this machine: the portal does not answer there.
        var offline = new PortalRegistrationGate(new PortalApiService("http://localhost:1", tokens), record, _ => { });

        Assert.False((await offline.EvaluateAsync(subject)).Allowed);

        _servers.Portal.MarkPaid(daniel.Id, "Business");
        var online = new PortalRegistrationGate(new PortalApiService(_servers.PortalApiUrl, tokens), record, _ => { });
        Assert.True((await online.EvaluateAsync(subject)).Allowed);

        var parked = await offline.EvaluateAsync(subject);
        Assert.True(parked.Allowed);
        Assert.Equal(PortalAccessLevel.ReadOnly, parked.Status!.EffectiveAccessLevel);
        Assert.True(offline.RecheckPending);
        Assert.Null(await offline.RecheckIfPendingAsync(subject));
        Assert.False((await new PortalRegistrationGate(new PortalApiService("http://localhost:1", tokens), record, _ => { })
            .EvaluateAsync(_servers.Users.Users[0].Id.ToString())).Allowed);
    }

    private sealed class MemoryRecord : IAccessRecordStore
    {
        private string? _value;
        public string? Read() => _value;
        public void Write(string value) => _value = value;
        public void Delete() => _value = null;
    }
}
