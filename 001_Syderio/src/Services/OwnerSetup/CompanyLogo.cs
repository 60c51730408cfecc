using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Syderio.Helpers;

namespace Syderio.Services.OwnerSetup
{
    /// <summary>
    /// The company logo kept on this computer, one PNG per company, so the shell shows it without
    /// the cloud. <see cref="Changed"/> tells the open windows to draw it again.
    /// </summary>
    public static class CompanyLogoCache
    {
        public static event Action? Changed;

        internal static string Folder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "CompanyLogos");

        private static string PathFor(Guid tenant) => Path.Combine(Folder, tenant.ToString("N") + ".png");

        /// <summary>The saved PNG bytes, or null when there is none or it cannot be read.</summary>
        public static byte[]? TryLoad(Guid tenant)
        {
            try
            {
                string path = PathFor(tenant);
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static void Save(Guid tenant, byte[] png)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(PathFor(tenant), png);
                Changed?.Invoke();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logger.Info("[OwnerSetup] The company logo could not be kept on this computer (" + ex.GetType().Name + ").");
            }
        }

        public static void Remove(Guid tenant)
        {
            try
            {
                string path = PathFor(tenant);
                if (!File.Exists(path)) return;
                File.Delete(path);
                Changed?.Invoke();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logger.Info("[OwnerSetup] The company logo could not be removed from this computer (" + ex.GetType().Name + ").");
            }
        }
    }

    /// <summary>Turns a picture file into the logo's PNG, and PNG bytes into something to draw.</summary>
    public static class CompanyLogoImage
    {
        /// <summary>The longest side of a stored logo, in pixels.</summary>
        public const int MaxSide = 256;

        /// <summary>Pictures larger than this are refused before they are read.</summary>
        public const long MaxFileBytes = 10 * 1024 * 1024;

        /// <summary>Reads a PNG, JPG or BMP, shrinks it to <see cref="MaxSide"/> and encodes it as PNG.</summary>
        public static LogoResult Prepare(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return new LogoResult(null, "That file is not there any more.");
                if (info.Length > MaxFileBytes) return new LogoResult(null, "That picture is too big. Please choose one under 10 MB.");
                BitmapSource frame;
                using (var stream = File.OpenRead(path))
                {
                    var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    frame = decoder.Frames[0];
                }
                double scale = Math.Min(1.0, (double)MaxSide / Math.Max(frame.PixelWidth, frame.PixelHeight));
                BitmapSource sized = scale < 1.0 ? new TransformedBitmap(frame, new ScaleTransform(scale, scale)) : frame;
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(sized));
                using var output = new MemoryStream();
                encoder.Save(output);
                return new LogoResult(output.ToArray(), null);
            }
            catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                return new LogoResult(null, null);
            }
        }

        /// <summary>The picture for PNG bytes, or null for none or bytes that do not decode.</summary>
        public static ImageSource? ToImage(byte[]? png)
        {
            if (png == null || png.Length == 0) return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(png);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException or ArgumentException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The company logo in the cloud: one PNG per company in the <c>company-logos</c> storage
    /// bucket, read and written on the signed-in session.
    /// </summary>
    public sealed class CompanyLogoCloud
    {
        public const string Bucket = "company-logos";

        private readonly SupabaseClient _supabase;

        public CompanyLogoCloud(SupabaseClient supabase)
        {
            _supabase = supabase;
        }

        internal static string ObjectPath(Guid tenant) => tenant.ToString("D") + "/logo.png";

        public async Task<bool> SaveAsync(Guid tenant, byte[] png)
        {
            try
            {
                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = _supabase.CreateAuthenticatedHttp();
                using var content = new ByteArrayContent(png);
                content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                using var request = new HttpRequestMessage(HttpMethod.Post, $"/storage/v1/object/{Bucket}/{ObjectPath(tenant)}") { Content = content };
                request.Headers.TryAddWithoutValidation("x-upsert", "true");
                using var resp = await http.SendAsync(request).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    Logger.Info($"[OwnerSetup] The company logo was not saved to the cloud ({(int)resp.StatusCode}).");
                return resp.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                Logger.Info("[OwnerSetup] The company logo was not saved to the cloud (" + ex.GetType().Name + ").");
                return false;
            }
        }

        public async Task<bool> RemoveAsync(Guid tenant)
        {
            try
            {
                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = _supabase.CreateAuthenticatedHttp();
                using var resp = await http.DeleteAsync($"/storage/v1/object/{Bucket}/{ObjectPath(tenant)}").ConfigureAwait(false);
                return resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.NotFound;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                Logger.Info("[OwnerSetup] The company logo was not removed from the cloud (" + ex.GetType().Name + ").");
                return false;
            }
        }

        /// <summary>
        /// Brings this computer's copy in line with the cloud: the cloud's logo is kept, a company
        /// with no logo has its copy removed, and a failed read leaves the copy as it is.
        /// </summary>
        public static async Task RefreshCacheAsync(SupabaseClient supabase, Guid tenant)
        {
            try
            {
                if (!supabase.IsSignedIn) return;
                await supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = supabase.CreateAuthenticatedHttp();
                using var resp = await http.GetAsync($"/storage/v1/object/authenticated/{Bucket}/{ObjectPath(tenant)}").ConfigureAwait(false);
                if (resp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.BadRequest)
                {
                    CompanyLogoCache.Remove(tenant);
                    return;
                }
                if (!resp.IsSuccessStatusCode) return;
                byte[] png = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                byte[]? cached = CompanyLogoCache.TryLoad(tenant);
                if (png.Length > 0 && (cached == null || !png.AsSpan().SequenceEqual(cached)))
                    CompanyLogoCache.Save(tenant, png);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                Logger.Info("[OwnerSetup] The company logo could not be read from the cloud (" + ex.GetType().Name + ").");
            }
        }
    }
}
