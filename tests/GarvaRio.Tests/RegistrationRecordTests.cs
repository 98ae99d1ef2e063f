using GarvaRio.Core.Security;
using GarvaRio.Core.Services;
using GarvaRio.Stubs.Servers;
using Xunit;

namespace GarvaRio.Tests;

/// <summary>
/// The registration gate's fuller form (with the registration record) against the portal stand-in:
/// it fails closed like the short form, even for a person the portal confirmed before.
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
    public async Task UnreachablePortal_RefusesEvenAPersonItConfirmedBefore()
    {
        var daniel = _servers.Users.Users[3];
        var tokens = await StubSignIn.AsAsync(_servers, daniel);
        var record = new MemoryRecord();
        var subject = daniel.Id.ToString();
        _servers.Portal.MarkPaid(daniel.Id, "Business");
        var online = new PortalRegistrationGate(new PortalApiService(_servers.PortalApiUrl, tokens), record, _ => { });
        Assert.True((await online.EvaluateAsync(subject)).Allowed);
        Assert.NotNull(record.Read());

        // Nothing listens on port 1 of this machine: the portal does not answer there.
        var offline = new PortalRegistrationGate(new PortalApiService("http://localhost:1", tokens), record, _ => { });
        var refused = await offline.EvaluateAsync(subject);

        Assert.False(refused.Allowed);
        Assert.Equal(PortalRegistrationGate.CouldNotVerifyMessage, refused.FailureMessage);
        Assert.False(offline.RecheckPending);
    }

    private sealed class MemoryRecord : IAccessRecordStore
    {
        private string? _value;
        public string? Read() => _value;
        public void Write(string value) => _value = value;
        public void Delete() => _value = null;
    }
}
