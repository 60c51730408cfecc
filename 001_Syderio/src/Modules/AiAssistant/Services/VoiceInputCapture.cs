using System;
using System.Threading.Tasks;
using Syderio.Modules.Diary.Services;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Voice input for the chat box: records the microphone, then sends the audio to Whisper and
/// returns the text, or the reason it could not be transcribed.
/// </summary>
public sealed class VoiceInputCapture : IDisposable
{
    private readonly AudioRecorder _recorder = new();

    public bool IsRecording => _recorder.IsRecording;

    public void StartRecording() => _recorder.Start();

    public async Task<(string? Text, string? Error)> StopAndTranscribeAsync()
    {
        try
        {
            var recording = await _recorder.StopAsync();
            using var whisper = new WhisperService();
            var fileName = recording.MimeType == "audio/wav" ? "voice.wav" : "voice.m4a";
            var text = await whisper.TranscribeAsync(recording.Bytes, fileName, recording.MimeType);
            // A blank transcript means nothing was heard or the service refused; both come back as
            // an error so the box is left as it was.
            return string.IsNullOrWhiteSpace(text)
                ? (null, whisper.LastError ?? "Nothing was heard in the recording.")
                : (text.Trim(), null);
        }
        catch (Exception ex)
        {
            return (null, "Couldn't transcribe: " + ex.Message);
        }
    }

    public void Dispose() => _recorder.Dispose();
}
