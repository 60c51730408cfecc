/*
 * Plays one stored audio note inside an embedded WebView2. When the window loads, LoadAsync
 * downloads the note's bytes, writes them to a fresh temp subfolder, maps that folder to the
 * virtual host and navigates to a small HTML page whose audio element points at the file there.
 * Any failure is shown in TxtStatus instead of the player. Closing the window runs Cleanup, which
 * disposes the browser and deletes the temp folder.
 */
using System;
using System.IO;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;
using Microsoft.Web.WebView2.Core;

namespace Syderio.Modules.Diary.Views;

// Plays a diary audio note (voice note or meeting recording).
//
// The bytes are pulled down from the diary-audio bucket, written to a temp folder, and served
// through WebView2's virtual host mapping, so the player gets a normal https://syderio.audio.local/... URL.
public partial class AudioPlayerDialog : Window
{
    private const string Bucket = "diary-audio";
    private const string VirtualHost = "syderio.audio.local";

    private readonly StorageHelper _storage;
    private readonly DiaryAudioNote _note;
    /// <summary>
    /// Null until LoadAsync creates the folder, so Cleanup deletes only a folder that was actually
    /// made.
    /// </summary>
    private string _tempDir;

    public AudioPlayerDialog(StorageHelper storage, DiaryAudioNote note)
    {
        InitializeComponent();
        _storage = storage;
        _note = note;

        // Any kind other than "meeting" is titled as a voice note.
        TxtTitle.Text = note.Kind == "meeting" ? "Meeting recording" : "Voice note";

        var sub = string.IsNullOrWhiteSpace(note.Subject) ? "(no subject)" : note.Subject;
        TxtSubtitle.Text = $"{sub} · recorded {note.RecordedAt.ToLocalTime():g} · {note.MimeType}";

        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) => Cleanup();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        if (string.IsNullOrWhiteSpace(_note.StoragePath))
        {
            TxtStatus.Text = "Audio is missing its storage path.";
            return;
        }

        // Chooses the extension by substring of the MIME type: "audio/webm;codecs=opus" gives
        // .webm, anything containing "wav" gives .wav, and anything else .m4a; the same extension
        // names both the file and the URL.
        var ext = _note.MimeType.Contains("webm", StringComparison.OrdinalIgnoreCase) ? ".webm"
                : _note.MimeType.Contains("wav", StringComparison.OrdinalIgnoreCase) ? ".wav"
                : ".m4a";

        // A null result and an empty array are both treated as a failed download, and the method
        // returns before any temp folder is created.
        var data = await _storage.DownloadBytesAsync(Bucket, _note.StoragePath);
        if (data == null || data.Length == 0)
        {
            TxtStatus.Text = "Could not download audio from Supabase Storage.";
            return;
        }

        try
        {
            // Uses a random 8-character subfolder per session, so two open players don't overwrite
            // each other's file.
            _tempDir = Path.Combine(Path.GetTempPath(), "syderio_audio_session", Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(_tempDir);

            var filePath = Path.Combine(_tempDir, "audio" + ext);
            await File.WriteAllBytesAsync(filePath, data);

            // CoreWebView2 is null until this completes, so the folder mapping and navigation must
            // come after it.
            await Web.EnsureCoreWebView2Async();

            Web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                VirtualHost, _tempDir, CoreWebView2HostResourceAccessKind.Allow);

            // Drops parameters after ';', for example "audio/webm;codecs=opus" becomes
            // "audio/webm".
            var mime = _note.MimeType.Split(';')[0].Trim();
            var html = $@"<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'/>
<style>
  html, body {{ margin: 0; padding: 0; height: 100%; background: #1E1E2E; color: #fff;
                font-family: 'Segoe UI', sans-serif; display: flex; align-items: center;
                justify-content: center; }}
  audio {{ width: 90%; }}
</style>
</head>
<body>
  <audio controls preload='auto' src='https://{VirtualHost}/audio{ext}' type='{mime}'></audio>
</body>
</html>";
            Web.CoreWebView2.NavigateToString(html);
            // The status text is hidden only after navigation has started without an exception.
            TxtStatus.Visibility = Visibility.Collapsed;
        }
        catch (Exception soapEx)
        {
            Logger.Warn("AudioPlayerDialog.LoadAsync failed: " + soapEx.Message);
            // Recognises a missing runtime by the exception's type name text rather than by
            // catching a specific type.
            var msg = soapEx.GetType().Name.Contains("WebView2RuntimeNotFound", StringComparison.Ordinal)
                ? "Microsoft Edge WebView2 Runtime isn't installed on this PC. Install it from " +
                  "https://go.microsoft.com/fwlink/p/?LinkId=2124703 and retry."
                : "Could not open audio: " + soapEx.Message;
            TxtStatus.Text = msg;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Cleanup()
    {
        // Errors are swallowed so that closing never throws; the folder delete may fail if the
        // file is still in use.
        try { Web.Dispose(); } catch { }
        if (_tempDir != null)
        {
            try { Directory.Delete(_tempDir, recursive: true); } catch { }
        }
    }
}
