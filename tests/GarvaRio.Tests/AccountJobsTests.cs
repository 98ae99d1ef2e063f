using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Security;
using GarvaRio.Core.Services;
using GarvaRio.Core.Support;
using GarvaRio.Core.ViewModels;
using GarvaRio.Stubs.Servers;
using GarvaRio.WPF.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Fake = GarvaRio.Tests.SecurityAndCardsTests.Fake;

namespace GarvaRio.Tests;

/// <summary>
/// The account jobs outside the chat, each through the classes the apps build for it (as
/// DesktopServices/AppServices join them), for a user signed in at the identity stand-in, against
/// the identity and portal stand-ins: reporting a problem and following it, the crash report of the
/// last session, the profile photo, the access check and its wipe report, the plan's features and
/// bill, and the team inbox feed.
/// </summary>
[Collection(StubServersCollection.Name)]
public sealed class AccountJobsTests : StandInTests
{
    private static readonly ILoggerService Logger = Fake.Of<ILoggerService>().Proxy;

    [Fact]
    public async Task ReportAProblem_CreatesTheTicketWithItsFiles_AndMyReportsListsItOpensItAndAddsAReply()
    {
        var asha = S.Asha;
        var logs = Directory.CreateTempSubdirectory("garvario-logs-").FullName;
        try
        {
            // One warning line goes in the folder given as LogFolder. The sent ticket is then
            // expected to carry a "logs" attachment after the screenshot.
            await File.WriteAllTextAsync(Path.Combine(logs, "app_log_1.txt"),
                "2024-05-01 09:00:00.000 +00:00 [WRN]  [Http] GET portal/api -> 500 in 3 ms (cid http-aaaaaaaaaaaa) {}\n");
            var support = await SupportAsync(asha, new SupportDeviceInfo { AppVersion = "1.0", Platform = "mac", LogFolder = logs });

            var form = support.GetRequiredService<ReportProblemViewModel>();
            form.Initialize("problem");
            // The screenshot comes from the ISupportAttachmentSource fake in SupportAsync. It is
            // attached before sending, and the ticket is expected to list it ahead of the logs.
            await RunAsync(form.AttachScreenshotCommand);
            form.Title = "Calls drop after a minute";
            form.Description = "Every call to Ben ends after about sixty seconds.";
            await RunAsync(form.SendCommand);
            // The three values are compared as one tuple so a failure shows state, error and
            // warning together.
            Assert.Equal((ReportFormState.Sent, string.Empty, string.Empty), (form.State, form.ErrorText, form.WarningText));

            var reports = support.GetRequiredService<MyReportsViewModel>();
            await RunAsync(reports.RefreshCommand);
            var row = Assert.Single(reports.Items);
            Assert.Equal((form.TicketNumber, "Calls drop after a minute"), (row.Number, row.Title));
            // The row is the command's parameter. Opening it fills Selected with the ticket and
            // its attachments.
            await RunAsync(reports.OpenCommand, row);
            Assert.Equal(new[] { "screenshot", "logs" }, reports.Selected!.Attachments.Select(a => a.Kind));

            reports.ReplyText = "It happens on Wi-Fi only.";
            await RunAsync(reports.SendReplyCommand);
            Assert.Equal(("Reply sent.", string.Empty), (reports.Notice, reports.DetailError));
            // The reply is expected as the ticket's only event.
            Assert.Equal("It happens on Wi-Fi only.", Assert.Single(reports.Events).Body);
        }
        finally { Directory.Delete(logs, recursive: true); }
    }

    [Fact]
    public async Task ACrashOfTheLastSession_ReachesThePortal_WhenTheSenderStarts()
    {
        var device = new SupportDeviceInfo { AppVersion = "1.0", Platform = "mac" };
        // Install comes before Record. The crash then sits in the pending file a later start would
        // find, and it is read back here for its hash.
        CrashReporter.Install(device);
        try { throw new InvalidOperationException("The call window was gone."); }
        catch (InvalidOperationException ex) { CrashReporter.Record(ex); }
        var saved = CrashReporter.Read(SupportPaths.PendingCrashFile);

        var support = await SupportAsync(S.Ben, device);
        // Start returns the sending task, and StandIns.Bound keeps a stuck send from hanging the
        // test.
        await support.GetRequiredService<SupportBackgroundSender>().Start().WaitAsync(StandIns.Bound);

        var crash = Assert.Single(S.Servers.Portal.Crashes);
        Assert.Equal((typeof(InvalidOperationException).FullName, saved!.Hash, "1.0"),
            (crash.GetProperty("exceptionType").GetString(), crash.GetProperty("hash").GetString(), crash.GetProperty("appVersion").GetString()));
        // After the send the pending crash file is expected to be gone.
        Assert.False(File.Exists(SupportPaths.PendingCrashFile));
    }

    [Fact]
    public async Task AProfilePhotoUploadedByOneUser_IsDownloadedByAnother()
    {
        var (asha, ben) = (S.Asha, S.Ben);
        var ashaPhotos = PhotoCache(await StubSignIn.AsAsync(S.Servers, asha));
        var benPhotos = PhotoCache(await StubSignIn.AsAsync(S.Servers, ben));
        // Before any upload, Ben's refresh finds no photo for Asha.
        Assert.Null(await benPhotos.RefreshAsync(asha.Id));

        // Any bytes will do, since they are compared exactly as downloaded.
        byte[] jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };
        Assert.True(await ashaPhotos.UploadSelfAsync(asha.Id, jpeg));
        // Ben's device keeps no copy of Asha's upload; the photo notice makes it ask again.
        File.Delete(ashaPhotos.GetCachedPath(asha.Id)!);
        IdentityPhotoApiService.ForgetMissingPhotos();

        var path = await benPhotos.RefreshAsync(asha.Id);
        Assert.Equal(jpeg, await File.ReadAllBytesAsync(path!));
    }

    [Fact]
    public async Task TheAccessCheck_FindsAccessNotRemoved_AndAWipeIsReportedToTheIdentityServer()
    {
        var daniel = S.Daniel;
        var root = Directory.CreateTempSubdirectory("garvario-guard-").FullName;
        try
        {
            var data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
            await File.WriteAllTextAsync(Path.Combine(data, "chats.db"), "cache");
            // Only the data folder is listed for the wipe, with no single files.
            var locations = Fake.Of<IDeviceDataLocations>()
                .On("get_Directories", _ => new[] { data })
                .On("get_Files", _ => Array.Empty<string>()).Proxy;
            // The check's record and status folder live under the temp root, so the test touches
            // no real ones.
            var guard = new AccessGuard(locations, new FileAccessRecordStore(Path.Combine(root, "status", "access-check.dat")),
                S.Servers.IdentityAuthority, Path.Combine(root, "status"));

            Assert.Equal(AccessCheckResult.Ok, await guard.CheckAsync(daniel.Id.ToString()));
            Assert.Equal(daniel.Id.ToString(), guard.StoredSubject);

            // These three values come back in the wipe report expected below.
            await guard.WipeAsync("Chat", "Mac", "test-mac");

            // The wipe removes the listed folder and leaves the removed marker behind.
            Assert.False(Directory.Exists(data));
            Assert.True(guard.RemovedMarkerPresent);
            Assert.Equal(new IdentityServer.WipeReport(daniel.Id.ToString(), "Chat", "Mac", "test-mac", true),
                Assert.Single(S.Servers.Identity.WipeReports));
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    [Fact]
    public async Task TheAccessCheck_OfASubjectNotInTheDirectory_SaysRemoved_AndConfirmsNothing()
    {
        var root = Directory.CreateTempSubdirectory("garvario-guard-").FullName;
        try
        {
            var guard = new AccessGuard(Fake.Of<IDeviceDataLocations>().Proxy,
                new FileAccessRecordStore(Path.Combine(root, "status", "access-check.dat")), S.Servers.IdentityAuthority, Path.Combine(root, "status"));

            // A new GUID belongs to no user of users.json, so the check answers Removed and stores
            // no subject.
            Assert.Equal(AccessCheckResult.Removed, await guard.CheckAsync(Guid.NewGuid().ToString()));
            Assert.Null(guard.StoredSubject);
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    [Fact]
    public async Task TheUnpaidPlan_EnablesNoPaidFeatureAndHasNoBillingSummary_UntilThePortalCountsItPaid()
    {
        var chiara = S.Chiara;
        var portal = new PortalApiService(S.Servers.PortalApiUrl, await StubSignIn.AsAsync(S.Servers, chiara), Logger);
        var features = new FeatureAccessService(portal, Logger);

        // Before MarkPaid the portal counts the plan as unpaid: every paid feature is off,
        // recording is in upsell mode and there is no billing summary.
        await features.RefreshAsync();
        Assert.True(features.Loaded);
        Assert.Equal(FeatureMode.Upsell, features.Recording);
        Assert.False(features.CanRecord || features.CanTranscribe || features.CanGenerateMom || features.CanUseVoice || features.CanFileMeetings);
        Assert.Null(await portal.GetMyBillingSummaryAsync());

        S.Servers.Portal.MarkPaid(chiara.Id, "Business");
        // Subscribed after the first refresh, so only the change MarkPaid brings can set it.
        var changed = false;
        features.FeaturesChanged += () => changed = true;
        await features.RefreshAsync();

        Assert.True(changed);
        Assert.True(features.CanRecord && features.CanTranscribe && features.CanGenerateMom && features.CanUseVoice && features.CanFileMeetings);
        Assert.Equal("Business", (await portal.GetMySubscriptionAsync())?.PlanName);
        // These are the lines of a plan just made paid: nothing is used yet, so the amounts and
        // storage are zero.
        Assert.Equal(new[] { "AI usage this month: ₹0.00", "GST: not applied", "Storage: 0 of 0 GB used" },
            BillingSummaryFormatter.Lines((await portal.GetMyBillingSummaryAsync())!));
    }

    [Fact]
    public async Task TeamInboxNotices_StopBeingAskedFor_OnceThePortalAnswersItHasNone()
    {
        var portal = new PortalApiService(S.Servers.PortalApiUrl, await StubSignIn.AsAsync(S.Servers, S.Asha), Logger);
        var polls = 0;
        // Each read of the setting counts as one poll that reached the preferences.
        var preferences = Fake.Of<ITeamInboxPreferences>()
            .On("get_TeamInboxNotifications", _ => { polls++; return true; })
            .On("get_TeamInboxSince", _ => string.Empty).Proxy;
        var inbox = new TeamInboxNoticeService(portal, preferences, Fake.Of<ITeamInboxNotifier>().Proxy, Logger);

        Assert.Equal(0, await inbox.PollAsync(DateTimeOffset.UtcNow));
        // The portal's answer that it has no team inbox marks the service unsupported.
        Assert.True(inbox.Unsupported);
        Assert.Equal(0, await inbox.PollAsync(DateTimeOffset.UtcNow));
        // Two polls give one read of the setting, because once Unsupported is set the second poll
        // stops earlier.
        Assert.Equal(1, polls);
    }

    /// <summary>
    /// The support services as the apps register them (AddChatSupport over the portal client), for
    /// the signed-in user, with a screenshot source standing in for the platform's.
    /// </summary>
    private async Task<ServiceProvider> SupportAsync(StubUser user, SupportDeviceInfo device)
    {
        var tokens = await StubSignIn.AsAsync(S.Servers, user);
        var screenshot = new SupportFile("screen.png", "image/png", new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        var services = new ServiceCollection();
        services.AddSingleton(Logger);
        services.AddSingleton(sp => new PortalApiService(S.Servers.PortalApiUrl, tokens, sp.GetRequiredService<ILoggerService>()));
        services.AddSingleton(Fake.Of<ISupportAttachmentSource>()
            .On(nameof(ISupportAttachmentSource.GetScreenshotAsync), _ => Task.FromResult(screenshot)).Proxy);
        // AddChatSupport builds on the portal client, logger and attachment source registered
        // above.
        services.AddChatSupport(device);
        return services.BuildServiceProvider();
    }

    /// <summary>The photo cache as the apps build it, for one signed-in user.</summary>
    private PhotoCacheService PhotoCache(IAccessTokenProvider tokens) =>
        new(new IdentityPhotoApiService(S.Servers.IdentityAuthority, tokens, Logger), new WpfPhotoCacheStore(), Logger);

    /// <summary>Runs the command as a click does, once it is enabled, and waits for it to finish.</summary>
    private static Task RunAsync(ICommand command, object? parameter = null)
    {
        // Asserted first, as a click only reaches an enabled command.
        Assert.True(command.CanExecute(parameter));
        command.Execute(parameter);
        // Only async relay commands fit this cast. ExecutionTask is the run that Execute just
        // started, bounded by StandIns.Bound.
        return ((IAsyncRelayCommand)command).ExecutionTask!.WaitAsync(StandIns.Bound);
    }
}
