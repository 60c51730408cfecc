using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Storage.Streams;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// Renders the first page of a PDF to JPEG bytes for upload as a thumbnail.
/// Uses Windows.Data.Pdf — native to Windows, no external dependency.
/// </summary>
public sealed class PdfThumbnailRenderer
{
    /// <summary>
    /// The returned bytes come from PhotoCompressor, not straight from the renderer, so the output
    /// is bounded by its width, quality and byte-limit arguments rather than by the page's content.
    /// </summary>
    public async Task<byte[]> RenderFirstPageAsJpegAsync(string pdfPath, uint widthPx = 400)
    {
        var pdfBytes = await File.ReadAllBytesAsync(pdfPath);

        using var inputStream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(inputStream))
        {
            writer.WriteBytes(pdfBytes);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching before the writer is disposed keeps inputStream open; disposing an
            // attached DataWriter would close the stream the PDF is loaded from.
            writer.DetachStream();
        }
        // StoreAsync leaves the position at the end of the written data, so it must be rewound
        // before the PDF loader reads it.
        inputStream.Seek(0);

        // Open the PDF and grab page 1
        var document = await PdfDocument.LoadFromStreamAsync(inputStream);
        // A document with no pages is refused here so that GetPage(0) is never called on it.
        if (document.PageCount == 0)
            throw new InvalidOperationException("PDF has zero pages.");
        using var firstPage = document.GetPage(0);

        // Render to an in-memory buffer. Native resolution
        // would produce a huge image, so scale to the requested width.
        var options = new PdfPageRenderOptions
        {
            DestinationWidth = widthPx
        };

        using var outputStream = new InMemoryRandomAccessStream();
        await firstPage.RenderToStreamAsync(outputStream, options);
        // Rendering leaves the position at the end of the image, so the reader would load nothing
        // without this rewind.
        outputStream.Seek(0);

        // Convert to byte array for upload
        var rawBytes = new byte[outputStream.Size];
        using (var reader = new DataReader(outputStream))
        {
            await reader.LoadAsync((uint)outputStream.Size);
            reader.ReadBytes(rawBytes);
        }

        return PhotoCompressor.CompressFromBytes(rawBytes, (int)widthPx, 75, 51200);
    }
}
