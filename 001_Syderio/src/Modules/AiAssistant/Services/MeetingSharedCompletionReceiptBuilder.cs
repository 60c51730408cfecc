/*
 * Turns checked output receipts and the output plan into the JSON shape that
 * MeetingSharedCompletionFileVerifier reads back: schema_version 1, the four selected_outputs
 * flags, and one artifacts entry per selected output, sorted by kind. Build rejects discard plans
 * and any receipt set that does not cover the selected outputs exactly once.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Builds the compact, versioned proof sent back with one completed shared
/// recording claim: every checked output, no discarded output.
/// </summary>
public static class MeetingSharedCompletionReceiptBuilder
{
    public static JsonElement Build(
        MeetingOutputPlan plan,
        IEnumerable<MeetingSelectedOutputReceipt> receipts)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(receipts);
        if (plan.DiscardsEntireMeeting)
            throw new ArgumentException("A discard decision cannot create a completed filing receipt.", nameof(plan));

        var selected = plan.SelectedArtifacts.ToHashSet();
        var receiptList = receipts.ToList();
        // Three tests together: the counts match, no kind repeats, and no kind falls outside the
        // plan. For example, selected {Transcript, Minutes} with receipts {Transcript, Transcript}
        // passes the count test but fails the distinct-count test.
        if (receiptList.Count != selected.Count ||
            receiptList.Select(receipt => receipt.Artifact).Distinct().Count() != selected.Count ||
            receiptList.Any(receipt => !selected.Contains(receipt.Artifact)))
        {
            throw new InvalidDataException("The completed meeting receipt does not match every selected output exactly.");
        }

        var artifacts = receiptList
            .OrderBy(receipt => receipt.Artifact)
            .Select(receipt =>
            {
                if (receipt.FileLength <= 0 || string.IsNullOrWhiteSpace(receipt.FinalPath) ||
                    receipt.Sha256?.Length != 64 || !receipt.Sha256.All(Uri.IsHexDigit))
                {
                    throw new InvalidDataException(
                        "The checked " + receipt.Artifact.ToString().ToLowerInvariant() +
                        " receipt is incomplete.");
                }

                // The kind is lowercased to match the case-insensitive parse on read, the path is
                // made absolute, and the hash is lowercased; the verifier keeps only the filename
                // of this path.
                return new
                {
                    kind = receipt.Artifact.ToString().ToLowerInvariant(),
                    path = Path.GetFullPath(receipt.FinalPath),
                    bytes = receipt.FileLength,
                    sha256 = receipt.Sha256.ToLowerInvariant()
                };
            })
            .ToArray();

        // The flags come from plan.Selection while the artifacts come from plan.SelectedArtifacts,
        // so the verifier's flag check and artifact check both rely on these two agreeing.
        return JsonSerializer.SerializeToElement(new
        {
            schema_version = 1,
            selected_outputs = new
            {
                recording = plan.Selection.Recording,
                transcript = plan.Selection.Transcript,
                minutes = plan.Selection.Minutes,
                summary = plan.Selection.Summary
            },
            artifacts
        });
    }
}
