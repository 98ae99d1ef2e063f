using System.Net;
using System.Security.Cryptography;
using System.Text;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Updates;
using GarvaRio.Core.Voice;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;
using Fake = GarvaRio.Tests.SecurityAndCardsTests.Fake;

namespace GarvaRio.Tests;

public sealed class VoiceAndUpdateTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "garvario-upd-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The 300 000 bytes are the real served length, and the manifest sizes below are measured
    /// against them.
    /// </summary>
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes(new string('x', 300_000));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    // ------------------------------------------------------------------ updates

    [Theory]
    [InlineData(0, false, true)]   // the published file
    [InlineData(0, true, false)]   // same size, other bytes than signed for
    [InlineData(1, false, false)]  // manifest size differs from what is served
    public async Task DownloadKeepsOnlyTheFileTheManifestNames(int sizeOffset, bool wrongHash, bool accepted)
    {
        var release = new ReleaseEntry
        {
            Product = "chat", Platform = "linux-x64", Version = "2.0.0", FileName = "GarvaRio-2.0.0.zip",
            Size = Installer.Length + sizeOffset,
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(wrongHash ? new byte[] { 1 } : Installer)),
        };
        // This records every requested URI, so the test can check there was exactly one request,
        // to DownloadBaseUrl plus FileName.
        var served = new List<Uri>();
        using var http = new HttpClient(new ServeBytes(Installer, served));
        using var service = new UpdateCheckService(new FakePlatform(_dir), Fake.Of<ILoggerService>().Proxy,
            new UpdateCheckOptions
            {
                Product = "chat", ProductDisplayName = "GarvaRio", DownloadBaseUrl = new Uri("http://localhost/downloads/"),
            }, http);
        var reports = new List<double>();

        var result = await service.DownloadAsync(release, new SyncProgress(reports.Add));

        Assert.Equal(new Uri("http://localhost/downloads/GarvaRio-2.0.0.zip"), Assert.Single(served));
        Assert.Equal(accepted, result.Ok);
        var target = Path.Combine(_dir, release.FileName);
        Assert.Equal(accepted, File.Exists(target));
        // In all three cases no partial ".part" file is left behind.
        Assert.False(File.Exists(target + ".part"));
        if (accepted)
        {
            Assert.Equal(target, result.FilePath);
            // A successful download ends with a progress report of exactly 1.0.
            Assert.Equal(1.0, reports[^1]);
        }
        else
        {
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
        }
    }

    [Fact]
    public async Task DownloadFailureIsReportedNotThrown()
    {
        var release = new ReleaseEntry
        {
            Product = "chat", Platform = "linux-x64", Version = "2.0.0", FileName = "GarvaRio-2.0.0.zip",
            Size = Installer.Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(Installer)),
        };
        // A null body makes the handler throw, the way a refused connection would. DownloadAsync
        // must turn that into a failed result.
        using var http = new HttpClient(new ServeBytes(null, new List<Uri>()));
        using var service = new UpdateCheckService(new FakePlatform(_dir), Fake.Of<ILoggerService>().Proxy,
            UpdateCheckOptions.ForThisApp(), http);

        var result = await service.DownloadAsync(release, null);

        Assert.False(result.Ok);
        Assert.False(File.Exists(Path.Combine(_dir, release.FileName)));
    }

    [Fact]
    public void ManifestVerifierRefusesAWrongSignature()
    {
        // A fresh Ed25519 key is made for each run. The trusted map ties key id "test" to the
        // base64 of the raw public key.
        var keys = new Ed25519KeyPairGenerator();
        keys.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = keys.GenerateKeyPair();
        var trusted = new Dictionary<string, string>
        {
            ["test"] = Convert.ToBase64String(((Ed25519PublicKeyParameters)pair.Public).GetEncoded()),
        };
        var manifest = Encoding.UTF8.GetBytes("{\"format\":1,\"releases\":[]}");
        var signer = new Ed25519Signer();
        signer.Init(true, pair.Private);
        // The signature covers SignedMessage(manifest), not the raw manifest bytes.
        var message = ReleaseManifestVerifier.SignedMessage(manifest);
        signer.BlockUpdate(message, 0, message.Length);
        var signature = signer.GenerateSignature();

        // The envelope carries the manifest and the signature in base64, and its keyId selects the
        // trusted key.
        string Envelope(byte[] sig) =>
            $"{{\"format\":1,\"keyId\":\"test\",\"manifest\":\"{Convert.ToBase64String(manifest)}\",\"signature\":\"{Convert.ToBase64String(sig)}\"}}";

        Assert.True(ReleaseManifestVerifier.Verify(Envelope(signature), trusted).IsValid);
        // One flipped bit in a single signature byte is enough for BadSignature, and then no
        // manifest is returned.
        signature[10] ^= 0x01;
        var refused = ReleaseManifestVerifier.Verify(Envelope(signature), trusted);
        Assert.Equal(ManifestStatus.BadSignature, refused.Status);
        Assert.Null(refused.Manifest);
    }

    // ------------------------------------------------------------------ voice

    [Fact]
    public async Task VoiceSessionTurnsSpeechIntoACommand()
    {
        // At 16 kHz the feed is 8 000 samples of tone plus 24 000 of silence, delivered as twenty
        // 1 600-sample frames.
        var capture = new FakeCapture(Tone(0.5), Silence(1.5));
        var stt = new FakeStt(new SttResult("Send a message to Rahul saying I am on my way.", "en", 2));
        var session = new VoiceSessionManager(capture, new LazyVoiceActivityDetector(), stt) { PreferredLanguage = "en-IN" };
        var states = new List<VoiceSessionState>();
        session.StateChanged += states.Add;

        var outcome = await session.RunSessionAsync();

        Assert.NotNull(outcome);
        Assert.Equal(VoiceOutcomeKind.Command, outcome.Kind);
        Assert.Equal(new VoiceIntent(VoiceIntentKind.SendMessageTo, "Rahul", "I am on my way"), outcome.Intent);
        // The states must come in this order, and the session must end in Idle.
        Assert.Equal([VoiceSessionState.Listening, VoiceSessionState.Processing, VoiceSessionState.Idle], states);
        Assert.Equal("en-IN", stt.Language);
        // The clip is a WAV of the speech plus the silence that ended the turn, not the whole feed.
        Assert.Equal("RIFF", Encoding.ASCII.GetString(stt.Clip!, 0, 4));
        // The size is a 44-byte WAV header plus 2 bytes per sample: 1.2 s gives 38 444 bytes and
        // 1.5 s gives 48 044. The full 2 s feed would give 64 044.
        Assert.InRange(stt.Clip!.Length, 44 + 2 * 16_000 * 1.2, 44 + 2 * 16_000 * 1.5);
        Assert.True(capture.Stopped);
        Assert.False(session.IsRunning);
    }

    [Fact]
    public async Task VoiceSessionWithoutSpeechNeverCallsTheRecognizer()
    {
        var stt = new FakeStt(new SttResult("anything", "en", 1));
        // Seven seconds of silence must end as NoSpeech. The null Clip below shows TranscribeAsync
        // was never called.
        var session = new VoiceSessionManager(new FakeCapture(Silence(7)), new LazyVoiceActivityDetector(), stt);

        var outcome = await session.RunSessionAsync();

        Assert.Equal(VoiceOutcomeKind.NoSpeech, outcome!.Kind);
        Assert.Null(stt.Clip);
    }

    // ------------------------------------------------------------------ fakes

    private static short[] Tone(double seconds) =>
        Enumerable.Range(0, (int)(16_000 * seconds)).Select(i => (short)(6000 * Math.Sin(i * 2 * Math.PI * 220 / 16_000))).ToArray();

    /// <summary>
    /// These are all-zero samples, 16 000 per second like Tone.
    /// </summary>
    private static short[] Silence(double seconds) => new short[(int)(16_000 * seconds)];

    /// <summary>Delivers its audio in 100 ms frames as soon as capture starts.</summary>
    private sealed class FakeCapture(params short[][] parts) : IVoiceAudioCapture
    {
        public bool Stopped { get; private set; }
        public Task<bool> EnsurePermissionAsync() => Task.FromResult(true);

        public Task StartAsync(Action<ArraySegment<short>> onPcm, CancellationToken ct = default)
        {
            var all = parts.SelectMany(p => p).ToArray();
            // 1 600 samples make 100 ms at 16 kHz, and the last frame may be shorter. Every frame
            // is delivered before StartAsync returns.
            for (var i = 0; i < all.Length; i += 1600)
                onPcm(new ArraySegment<short>(all, i, Math.Min(1600, all.Length - i)));
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            Stopped = true;
            return Task.CompletedTask;
        }
    }

    private sealed class FakeStt(SttResult answer) : ISpeechToTextProvider
    {
        public byte[]? Clip { get; private set; }
        public string? Language { get; private set; }

        public Task<SttResult> TranscribeAsync(byte[] wavClip, string languageCode, string clientRequestId, CancellationToken ct = default)
        {
            Clip = wavClip;
            Language = languageCode;
            return Task.FromResult(answer);
        }
    }

    /// <summary>Serves the given bytes for any GET; null refuses the connection.</summary>
    private sealed class ServeBytes(byte[]? body, List<Uri> requests) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The URI is recorded before any failure, so the request count also holds for the
            // refused case.
            requests.Add(request.RequestUri!);
            if (body is null) throw new HttpRequestException("Connection refused");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }
    }

    /// <summary>
    /// Progress&lt;T&gt; posts its reports asynchronously, so they could arrive after the asserts.
    /// This class reports inline instead.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    private sealed class FakePlatform(string dir) : IUpdatePlatform
    {
        /// <summary>
        /// This matches the platform named in the test releases.
        /// </summary>
        public string Platform => "linux-x64";
        public string CurrentVersion => "1.0.0";
        public string DownloadDirectory => dir;
        public Task<string> OpenInstallerAsync(string path) => Task.FromResult<string>(null!);
    }
}
