using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Services;

/// <summary>
/// Speech-to-text through the Syderio API. Audio that is too big for one upload is re-encoded into
/// smaller pieces, which are transcribed one by one and joined.
/// </summary>
public sealed class WhisperService : IDisposable
{
    /// <summary>Default transcription model.</summary>
    public const string ModelName = "gpt-4o-transcribe";

    /// <summary>Model used when timestamps are requested.</summary>
    public const string ModelLegacy = "whisper-1";

    public const int ModelNameDurationCapSeconds = 1500;

    public const int MaxBytes = 25 * 1024 * 1024;

    /// <summary>Largest body sent in one upload (bytes); bigger audio is re-encoded and split.</summary>
    public const long MaxUploadBytes = 4000000L;

    private readonly SyderioApiClient _api;

    /// <summary>Vocabulary hint sent as <c>prompt</c> when the caller passes no prompt.</summary>
    public const string DefaultVocabularyHint = "Prilebex Consulting. Afrikaans of Engels. Boerdery, plaas, projek, kontrak, ingenieur, vergadering, verslag, instruksie, tekening, oudit, eis, opmeting, drainage, riool, water, beton, staal, Syderio, Flo, NCR, SI, RFI, diary, planner, invoice. jy, ek, ons, julle, hulle, hierdie, daardie, duidelik, asseblief.";

    public const string BilingualNeutralHint = "South African civil engineering. Afrikaans or English. project, meeting, report, drawing, invoice, contract, instruction, audit, claim, survey, file, folder. projek, vergadering, verslag, tekening, faktuur, kontrak, instruksie, oudit, eis, opmeting, lêer, vouer. Prilebex, Syderio, Flo, NCR, SI, RFI, Cemetery, Kouga, Boerdery, Muurkraal, Tarka, Knysna, Sedgefield.";

    public WhisperService() : this(new SyderioApiClient()) { }

    internal WhisperService(SyderioApiClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    /// <summary>Always true. Kept for call-site compatibility.</summary>
    public static bool IsConfigured => true;

    /// <summary>The last failure's user-facing message. Cleared at the start of each <see cref="TranscribeAsync"/> call.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Transcribe an audio blob.
    /// <para><paramref name="prompt"/>: <c>null</c> sends <see cref="DefaultVocabularyHint"/>; an empty or
    /// whitespace prompt sends no <c>prompt</c> at all.</para>
    /// When <paramref name="language"/> is null/whitespace no language is sent; otherwise it is trimmed
    /// and lowercased. <paramref name="model"/> overrides the model (null → default). When
    /// <paramref name="withTimestamps"/> is true, <c>whisper-1</c> is used with verbose_json and one line
    /// per segment is returned as <c>[mm:ss] text</c>.
    /// </summary>
    public async Task<string?> TranscribeAsync(byte[] audioBytes,
                                               string filename,
                                               string mimeType,
                                               string? language = null,
                                               string? prompt = null,
                                               string? model = null,
                                               bool withTimestamps = false)
    {
        LastError = null;
        // Timestamps force the legacy model and ignore any model the caller passes, because only
        // that path parses verbose_json segments.
        var effectiveModel = withTimestamps ? ModelLegacy
                                            : (string.IsNullOrWhiteSpace(model) ? ModelName : model.Trim());
        // LastError is cleared before this check, so empty audio returns null with no error
        // message.
        if (audioBytes is null || audioBytes.Length == 0) return null;
        // Only null picks up the default hint. An empty string passes through here and is then
        // left out of the request fields.
        var effectivePrompt = prompt ?? DefaultVocabularyHint;
        filename = SyderioApiClient.NormalizeUploadFileName(string.IsNullOrWhiteSpace(filename) ? "audio.m4a" : filename);
        var filenameExtensionAllowed = SyderioApiClient.IsAllowedUploadExtension(filename);
        // A small body still goes through the split path when its file extension is not allowed
        // for upload, so it gets re-encoded.
        if (audioBytes.Length <= MaxUploadBytes && filenameExtensionAllowed)
            return await TranscribeOnceAsync(
                audioBytes, filename, mimeType, language, effectivePrompt,
                effectiveModel, withTimestamps, offsetSeconds: 0);

        // Too big for one upload: re-encode into pieces under the cap, transcribe each and join them.
        // Offsets shift each piece's timestamps so the merged text stays continuous.
        IReadOnlyList<AudioCompressor.MeetingUploadPart> pieces;
        try
        {
            pieces = await AudioCompressor.PrepareSpeechUploadPartsAsync(
                audioBytes, filename, MaxUploadBytes);
        }
        catch (Exception ex)
        {
            // This divides by 1,000,000 to match MaxUploadBytes, so the log shows 4 MB, not a MiB
            // figure.
            Syderio.Helpers.Logger.Warn($"[Whisper] Could not bring {audioBytes.Length / 1024} KB ({mimeType}, {filename}) under the {MaxUploadBytes / 1000000} MB upload limit: {ex.Message}");
            LastError = SyderioApiClient.FriendlyMessage(SyderioApiErrorKind.TooLarge);
            return null;
        }
        try
        {
            Syderio.Helpers.Logger.Info($"[Whisper] Re-encoded {audioBytes.Length / 1024} KB into {pieces.Count} Opus piece(s) for upload.");
            var texts = new List<string>(pieces.Count);
            foreach (var piece in pieces)
            {
                var data = await File.ReadAllBytesAsync(piece.Path);
                var text = await TranscribeOnceAsync(
                    data, Path.GetFileName(piece.Path), "audio/ogg", language, effectivePrompt,
                    effectiveModel, withTimestamps, piece.StartOffset.TotalSeconds);
                // One piece with no text fails the whole call with null, rather than returning a
                // transcript with a hole in it.
                if (string.IsNullOrWhiteSpace(text)) return null;
                texts.Add(text!.Trim());
            }
            // Timestamped pieces are joined line by line so the [mm:ss] lines read as one list.
            // Plain text pieces get a blank line between them.
            return string.Join(withTimestamps ? "\n" : "\n\n", texts);
        }
        finally { AudioCompressor.DeleteTemporaryUploads(pieces); }
    }

    /// <summary>
    /// The timeout is set per request for a single upload. A split recording can take up to this
    /// long for each piece.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(290);

    /// <summary>One upload + transcribe of an already-prepared body. Failures are logged and surfaced
    /// through <see cref="LastError"/>; the caller turns a null into its own "no transcription" result.</summary>
    private async Task<string?> TranscribeOnceAsync(byte[] audioBytes, string filename, string mimeType,
                                                    string? language, string? effectivePrompt,
                                                    string effectiveModel, bool withTimestamps,
                                                    double offsetSeconds)
    {
        try
        {
            var mime = SyderioApiClient.UploadMimeFor(filename);
            var fields = new List<KeyValuePair<string, string>>
            {
                new("model", effectiveModel),
                new("response_format", withTimestamps ? "verbose_json" : "text"),
            };
            if (!string.IsNullOrWhiteSpace(effectivePrompt))
                fields.Add(new("prompt", effectivePrompt));
            if (!string.IsNullOrWhiteSpace(language))
                fields.Add(new("language", language.Trim().ToLowerInvariant()));

            string body;
            try
            {
                body = await _api.TranscribeAsync(audioBytes, string.IsNullOrWhiteSpace(filename) ? "audio.m4a" : filename,
                                                  mime, fields, RequestTimeout);
            }
            catch (SyderioApiException ex)
            {
                // A missing status code is logged as 0. The response body is cut to 800 characters
                // to keep the log line bounded.
                Syderio.Helpers.Logger.Warn($"[Whisper] Transcribe {ex.Kind} HTTP {(int?)ex.StatusCode ?? 0} ({effectiveModel}, {audioBytes.Length / 1024} KB, mime={mimeType}, filename={filename}): {Truncate(ex.ResponseBody ?? "", 800)}");
                LastError = ex.Message;
                return null;
            }

            string transcript;
            if (withTimestamps)
            {
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    var sb = new StringBuilder();
                    if (doc.RootElement.TryGetProperty("segments", out var segs) && segs.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var s in segs.EnumerateArray())
                        {
                            var start = s.TryGetProperty("start", out var st) && st.ValueKind == JsonValueKind.Number ? st.GetDouble() : 0;
                            // Shifts a piece's local segment time onto the whole recording's
                            // timeline. A piece starting at 600 s with a segment at 12.5 s gives
                            // 612.5 s.
                            start += offsetSeconds;
                            var text = s.TryGetProperty("text", out var tx) && tx.ValueKind == JsonValueKind.String ? (tx.GetString() ?? "").Trim() : "";
                            if (string.IsNullOrWhiteSpace(text)) continue;
                            // Minutes are not wrapped into hours, so 3725 s prints as [62:05]. The
                            // fraction is dropped, so 59.9 s shows as [00:59].
                            var m = (int)(start / 60);
                            var sec = (int)(start % 60);
                            sb.AppendLine($"[{m:D2}:{sec:D2}] {text}");
                        }
                    }
                    transcript = sb.ToString().TrimEnd();
                    // When the response has no usable segments, the plain "text" field is used,
                    // which carries no timestamps.
                    if (string.IsNullOrWhiteSpace(transcript))
                        transcript = doc.RootElement.TryGetProperty("text", out var fullText) && fullText.ValueKind == JsonValueKind.String
                            ? (fullText.GetString() ?? "").Trim()
                            : "";
                }
                catch (Exception ex)
                {
                    // A body that is not JSON is returned as it is, not treated as a failure.
                    Syderio.Helpers.Logger.Warn($"[Whisper] verbose_json parse failed: {ex.Message}; falling back to body as-is.");
                    transcript = body.Trim();
                }
            }
            else
            {
                transcript = body.Trim();
            }

            if (string.IsNullOrWhiteSpace(transcript))
            {
                Syderio.Helpers.Logger.Warn($"[Whisper] Empty transcript returned ({effectiveModel}, {audioBytes.Length / 1024} KB, mime={mimeType}, filename={filename}). Body: {Truncate(body, 400)}");
                return null;
            }
            Syderio.Helpers.Logger.Info($"[Whisper] Transcribed {audioBytes.Length / 1024} KB → {transcript.Length} chars via {effectiveModel}{(withTimestamps ? " (with timestamps)" : "")}.");
            return transcript;
        }
        catch (Exception ex)
        {
            // Errors caught here are only logged, so LastError may stay null even though the
            // result is null.
            Syderio.Helpers.Logger.Warn($"[Whisper] Exception ({effectiveModel}): {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The ellipsis is added after the cut, so the result can be one character longer than max.
    /// </summary>
    private static string Truncate(string s, int max) => string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s[..max] + "…");
    public void Dispose() { }
}
