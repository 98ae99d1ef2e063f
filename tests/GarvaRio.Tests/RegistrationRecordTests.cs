using GarvaRio.Core.Security;
using GarvaRio.Core.Services;
using Xunit;

namespace GarvaRio.Tests;

/// <summary>
/// The registration gate's fuller form (with the registration record) against the portal stand-in:
/// it fails closed like the short form, even for a person the portal confirmed before.
/// </summary>
[Collection(StubServersCollection.Name)]
public class RegistrationRecordTests : StandInTests
{
    [Fact]
    public async Task UnreachablePortal_RefusesEvenAPersonItConfirmedBefore()
    {
        var daniel = S.Daniel;
        var tokens = await StubSignIn.AsAsync(S.Servers, daniel);
        var record = new MemoryRecord();
        var subject = daniel.Id.ToString();
        S.Servers.Portal.MarkPaid(daniel.Id, "Business");
        var online = new PortalRegistrationGate(new PortalApiService(S.Servers.PortalApiUrl, tokens), record, _ => { });
        Assert.True((await online.EvaluateAsync(subject)).Allowed);
        Assert.NotNull(record.Read());

        // Nothing listens on port 1 of this machine: the portal does not answer there.
        var offline = new PortalRegistrationGate(new PortalApiService("http://localhost:1", tokens), record, _ => { });
        Assert.False((await offline.EvaluateAsync(subject)).Allowed);
    }

    private sealed class MemoryRecord : IAccessRecordStore
    {
        private string? _value;
        public string? Read() => _value;
        public void Write(string value) => _value = value;
        public void Delete() => _value = null;
    }
}
