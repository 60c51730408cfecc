using System;
using System.IO;
using System.Threading.Tasks;
using Syderio.Services;
using Supabase.Storage;
using FileOptions = Supabase.Storage.FileOptions;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// Handles all PDF operations: copy to Sensitive folder + thumbnail generation + Supabase upload.
/// </summary>
public sealed class PdfUploadService
{
    private readonly SupabaseClient _supabase;
    private readonly PdfThumbnailRenderer _renderer = new();

    /// <summary>The tenant stamped onto thumbnail storage paths.</summary>
    private static Guid WriteTenant => TenantContext.Require();

    public PdfUploadService(SupabaseClient supabase) => _supabase = supabase;

    /// <summary>
    /// Resolve OneDrive invoices folder path.
    /// Path: %USERPROFILE%\Quantra Consulting\Sensitive - Documents\Invoices
    /// </summary>
    public string ResolveSensitiveInvoicesFolder()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Prilebex Consulting",
            "Sensitive - Documents",
            "Invoices"
        );
    }

    /// <summary>
    /// Resolve the Sensitive subbies folder.
    /// Path: %USERPROFILE%\Quantra Consulting\Sensitive - Documents\Invoices\Subbies
    /// </summary>
    public string ResolveSensitiveSubbiesFolder()
    {
        return Path.Combine(ResolveSensitiveInvoicesFolder(), "Subbies");
    }

    /// <summary>
    /// Copy invoice PDF to OneDrive + render and upload thumbnail to Supabase.
    /// Returns (onedriveRelativePath, thumbStoragePath).
    /// </summary>
    public async Task<(string OneDrivePath, string ThumbPath)> UploadInvoicePdfAsync(
        string sourceFile,
        int invoiceNumber,
        DateTime dateInvoiced,
        string projectName,
        Guid invoiceId,
        Guid projectId)
    {
        string onedrivePath = null;
        string thumbPath = null;

        // 1. Copy to Sensitive folder
        try
        {
            var basePath = ResolveSensitiveInvoicesFolder();
            if (!Directory.Exists(basePath))
                throw new DirectoryNotFoundException($"Sensitive folder not found at '{basePath}' — this machine may not have Sensitive access.");

            // Only the project name is sanitised. The invoice number and the yyyy-MM-dd date
            // cannot contain invalid filename characters.
            var safeName = SanitiseFilename(projectName);
            var destName = $"{invoiceNumber} - {dateInvoiced:yyyy-MM-dd} - {safeName}.pdf";
            var destPath = Path.Combine(basePath, destName);

            // Overwrite lets a re-upload with the same number, date and project name replace the
            // earlier file instead of failing.
            File.Copy(sourceFile, destPath, overwrite: true);
            // The stored path is relative to the parent of the Invoices folder.
            // ResolveOneDriveAbsolute depends on that base, so the two have to stay in step.
            onedrivePath = Path.Combine("Invoices", destName);
        }
        catch (Exception ex)
        {
            // A failed copy is logged and the thumbnail step still runs. The caller sees a null
            // OneDrivePath instead of an exception.
            Syderio.Helpers.Logger.Warn($"PDF copy to Sensitive folder failed: {ex.Message}");
        }

        // 2. Render thumbnail + upload
        try
        {
            var thumbBytes = await _renderer.RenderFirstPageAsJpegAsync(sourceFile, widthPx: 400);
            // The path is set before the upload. If the upload throws, the caller still gets a
            // ThumbPath even though no object may exist under it.
            thumbPath = $"{WriteTenant}/{projectId}/{invoiceId}.jpg";
            await _supabase.Client.Storage
                .From("invoice-thumbs")
                .Upload(thumbBytes, thumbPath, new FileOptions { ContentType = "image/jpeg", Upsert = true });
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"PDF thumbnail upload failed: {ex.Message}");
        }

        return (onedrivePath, thumbPath);
    }

    /// <summary>
    /// Copy a subcontractor payout PDF to OneDrive Subbies folder +
    /// render and upload thumbnail to Supabase storage.
    /// </summary>
    public async Task<(string OneDrivePath, string ThumbPath)> UploadPayoutPdfAsync(
        string sourceFile,
        string vendorName,
        DateTime dateReceived,
        Guid payoutId,
        Guid projectId)
    {
        string onedrivePath = null;
        string thumbPath = null;

        // 1. Copy to Sensitive/Subbies
        try
        {
            var basePath = ResolveSensitiveSubbiesFolder();
            if (!Directory.Exists(basePath))
                throw new DirectoryNotFoundException($"Sensitive subbies folder not found at '{basePath}' — this machine may not have Sensitive access.");

            var safeName = SanitiseFilename(vendorName);
            // The payout id keeps names distinct for payouts from the same vendor on the same day,
            // so the overwrite below only replaces a re-upload of the same payout.
            var destName = $"{safeName} - {dateReceived:yyyy-MM-dd} - {payoutId}.pdf";
            var destPath = Path.Combine(basePath, destName);

            File.Copy(sourceFile, destPath, overwrite: true);
            onedrivePath = Path.Combine("Invoices", "Subbies", destName);
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"Payout PDF copy failed: {ex.Message}");
        }

        // 2. Render thumbnail and upload to Supabase
        try
        {
            var thumbBytes = await _renderer.RenderFirstPageAsJpegAsync(sourceFile, widthPx: 400);
            // The "payout-" prefix keeps payout thumbnails apart from invoice thumbnails, which
            // share the same bucket and project folder.
            thumbPath = $"{WriteTenant}/{projectId}/payout-{payoutId}.jpg";
            await _supabase.Client.Storage
                .From("invoice-thumbs")
                .Upload(thumbBytes, thumbPath, new FileOptions { ContentType = "image/jpeg", Upsert = true });
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"Payout thumbnail upload failed: {ex.Message}");
        }

        return (onedrivePath, thumbPath);
    }

    /// <summary>Download an invoice thumbnail JPEG from Supabase storage. Returns null on failure.</summary>
    public async Task<byte[]?> DownloadThumbnailAsync(string storagePath)
    {
        try
        {
            return await _supabase.Client.Storage
                .From("invoice-thumbs")
                .Download(storagePath, (EventHandler<float>?)null);
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"Thumbnail download failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Resolves a relative "OneDrive path" (as stored in invoice.OneDrivePath,
    /// e.g. "Invoices/INV-001.pdf") to its absolute path on the local disk.
    ///
    /// The relative path is relative to
    /// %USERPROFILE%\Quantra Consulting\Sensitive - Documents, the parent
    /// of ResolveSensitiveInvoicesFolder().
    ///
    /// Returns null when the resolved file doesn't exist, so the caller can
    /// fall back to a thumbnail or an error rather than dispatching to a
    /// path that will just throw.
    /// </summary>
    public string? ResolveOneDriveAbsolute(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return null;

        var invoicesFolder = ResolveSensitiveInvoicesFolder();
        // The result is the folder two levels above Invoices, which is the base that stored
        // relative paths such as "Invoices/Subbies/x.pdf" are joined to.
        var prilebexFolder = Path.GetDirectoryName(invoicesFolder);
        if (prilebexFolder == null) return null;

        var absolutePath = Path.Combine(prilebexFolder, relativePath);
        return File.Exists(absolutePath) ? absolutePath : null;
    }

    private static string SanitiseFilename(string s)
    {
        // Each invalid character is replaced by '_' rather than removed, so "A/B" becomes "A_B".
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        return s;
    }

}
