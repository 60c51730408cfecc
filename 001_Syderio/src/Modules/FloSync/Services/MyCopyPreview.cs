/*
 * Bundles a preview's outcome flag and message with its optional scan, plan and guard.
 */
namespace Syderio.Modules.FloSync.Services;

public sealed record MyCopyPreview(
    bool Ok,
    string Message,
    string OldFolder,
    string UserName,
    MyCopyScan? Scan,
    MyCopyPlan? Plan,
    MyCopyGuard? Guard);
