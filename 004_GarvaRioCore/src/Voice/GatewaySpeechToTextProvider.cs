/*
 * Sends a recorded WAV clip as a multipart POST to the gateway's transcribe endpoint, with a
 * bearer token added by the handler built in the constructor, and turns the JSON answer into an
 * SttResult. The shorter TranscribeAsync overload forwards to the full one in Transcribe mode. A
 * missing address, connect failure or timeout, a 403, any other error status or an unparseable
 * body is thrown as VoiceUnavailableException, NotEntitled for 403 and Unavailable otherwise;
 * cancellation through the caller's token is not converted.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarvaRio.Core.Auth;

namespace GarvaRio.Core.Voice
{
    /// <summary>
    /// Forwards a captured command to the AI Gateway with the user's own
    /// account token attached — the provider/model/API key live in the gateway, so
    /// nothing voice- or provider-specific ships in this app.
    /// </summary>
    public sealed class GatewaySpeechToTextProvider : ISpeechToTextProvider
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public GatewaySpeechToTextProvider(IAccessTokenProvider tokenProvider, string gatewayBaseUrl)
        {
            // A null address becomes empty, which TranscribeAsync rejects; trailing slashes are
            // removed so appending "/api/voice/transcribe" yields a single slash.
            _baseUrl = (gatewayBaseUrl ?? string.Empty).TrimEnd('/');

            // The bearer handler's inner handler stays null so the default
            // handler's proxy detection still applies.
            _httpClient = new HttpClient(new BearerTokenHandler(tokenProvider, null))
            {
                Timeout = TimeSpan.FromSeconds(30),
            };
        }

        public Task<SttResult> TranscribeAsync(byte[] wavClip, string languageCode, string clientRequestId, CancellationToken ct = default)
            => TranscribeAsync(wavClip, languageCode, clientRequestId, VoiceSttMode.Transcribe, ct);

        public async Task<SttResult> TranscribeAsync(byte[] wavClip, string languageCode, string clientRequestId, VoiceSttMode mode, CancellationToken ct = default)
        {
            if (_baseUrl.Length == 0)
                throw new VoiceUnavailableException(VoiceFailureReason.Unavailable, "Voice is unavailable — the AI Gateway address is not configured.");

            // Disposing the form also disposes the audio and text parts added to it.
            using var form = new MultipartFormDataContent();
            var audio = new ByteArrayContent(wavClip);
            audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            form.Add(audio, "audio", "command.wav");

            // The language field is sent only for a non-blank code, while clientRequestId is
            // always sent.
            if (!string.IsNullOrWhiteSpace(languageCode))
                form.Add(new StringContent(languageCode), "language");
            form.Add(new StringContent(clientRequestId), "clientRequestId");

            // "Translate" adds a mode field so the service answers in English.
            if (mode == VoiceSttMode.Translate)
                form.Add(new StringContent("translate"), "mode");

            HttpResponseMessage response;
            // A timeout from the 30-second client limit arrives as TaskCanceledException with the
            // caller's token still uncancelled, which the filter below converts; when the caller
            // cancels, the original exception propagates.
            try
            {
                response = await _httpClient.PostAsync(_baseUrl + "/api/voice/transcribe", form, ct);
            }
            catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !ct.IsCancellationRequested)
            {
                // Timeout or connect failure — surface as "unavailable", never as a crash.
                throw new VoiceUnavailableException(VoiceFailureReason.Unavailable, "Voice is unavailable right now — please try again.");
            }

            using (response)
            {
                // The body is read before the status check so a 403 answer's message can be shown
                // to the user.
                string body = await response.Content.ReadAsStringAsync(ct);

                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    // Entitlement gate for the voice-speech-to-text feature (or AI in general).
                    string message = TryReadProperty(body, "message") ?? "Voice is not enabled for your plan.";
                    throw new VoiceUnavailableException(VoiceFailureReason.NotEntitled, message);
                }

                // Other error statuses discard the body and use a fixed message.
                if (!response.IsSuccessStatusCode)
                {
                    // Any other failure — no invented text, no leaked diagnostics.
                    throw new VoiceUnavailableException(VoiceFailureReason.Unavailable, "Voice transcription is unavailable right now. Please try again.");
                }

                try
                {
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    // A missing transcript becomes an empty string, a missing language null, and a
                    // missing durationSeconds 0.
                    string transcript = root.TryGetProperty("transcript", out var t) ? (t.GetString() ?? string.Empty) : string.Empty;
                    string? language = root.TryGetProperty("language", out var l) ? l.GetString() : null;
                    double durationSeconds = root.TryGetProperty("durationSeconds", out var d) && d.TryGetDouble(out var seconds) ? seconds : 0;
                    return new SttResult(transcript, language, durationSeconds);
                }
                catch (JsonException)
                {
                    throw new VoiceUnavailableException(VoiceFailureReason.Unavailable, "Voice transcription returned an unexpected answer. Please try again.");
                }
            }
        }

        /// <summary>
        /// Returns the named top-level property as a string, or null when the body is not valid
        /// JSON or lacks it; used to pick the server's message from a 403 answer.
        /// </summary>
        private static string? TryReadProperty(string body, string name)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.TryGetProperty(name, out var value) ? value.GetString() : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
