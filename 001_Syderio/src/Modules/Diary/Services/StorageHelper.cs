using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.Diary.Services
{
    /// <summary>
    /// Downloads diary media from Supabase Storage, either as bytes or into
    /// <c>%TEMP%\syderio_diary_media\</c>.
    /// </summary>
    public sealed class StorageHelper
    {
        /// <summary>
        /// Each call opens its own authenticated HttpClient from this client and disposes it
        /// afterwards.
        /// </summary>
        private readonly SupabaseClient _supabase;

        public StorageHelper(SupabaseClient supabase)
        {
            _supabase = supabase;
        }

        /// <summary>
        /// Downloads <paramref name="bucket"/>/<paramref name="path"/> as raw bytes.
        /// Returns <c>null</c> on a failed response or any network failure.
        /// </summary>
        public async Task<byte[]?> DownloadBytesAsync(string bucket, string path)
        {
            // Blank bucket or path returns null without any request.
            if (string.IsNullOrWhiteSpace(bucket) || string.IsNullOrWhiteSpace(path)) return null;

            try
            {
                using var http = _supabase.CreateAuthenticatedHttp();
                // Bucket and path go into the URL without escaping.
                using var resp = await http.GetAsync($"/storage/v1/object/{bucket}/{path}");
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Warn($"StorageHelper: download {bucket}/{path} failed ({(int)resp.StatusCode}).");
                    return null;
                }

                // The whole body is buffered in memory.
                return await resp.Content.ReadAsByteArrayAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn($"StorageHelper.DownloadBytesAsync({bucket}/{path}): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Downloads <paramref name="bucket"/>/<paramref name="path"/> and writes it under
        /// <c>%TEMP%\syderio_diary_media\</c> using a file name made from the path. Returns the
        /// local path on success, <c>null</c> on a failed download or write.
        /// </summary>
        public async Task<string?> DownloadToTempAsync(string bucket, string path, string extensionHint)
        {
            byte[]? bytes = await DownloadBytesAsync(bucket, path);
            // An empty body is treated as a failed download.
            if (bytes == null || bytes.Length == 0) return null;

            try
            {
                // This folder name differs from the one given in the summary.
                string tempDir = Path.Combine(Path.GetTempPath(), "syderio_diary_media");
                Directory.CreateDirectory(tempDir);

                // Path separators are flattened, so "a/b.pdf" and "a_b.pdf" map to the same file,
                // and the later download overwrites the earlier one.
                string safe = path.Replace('/', '_').Replace('\\', '_');
                // The extension hint is added only when the path has no dot anywhere, with a
                // leading dot added if it lacks one.
                if (!safe.Contains('.'))
                    safe += extensionHint.StartsWith('.') ? extensionHint : "." + extensionHint;

                string dest = Path.Combine(tempDir, safe);
                await File.WriteAllBytesAsync(dest, bytes);
                return dest;
            }
            catch (Exception ex)
            {
                Logger.Warn("StorageHelper.DownloadToTempAsync: " + ex.Message);
                return null;
            }
        }
    }
}
