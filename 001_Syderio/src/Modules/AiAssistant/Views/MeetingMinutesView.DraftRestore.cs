/*
 * Holds a restored meeting-minutes draft with open and file flags plus a message, and identifies
 * an artifact by file length and SHA-256.
 */
using System.Security.Cryptography;
using System.Windows;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views;

internal sealed record MeetingDraftRestoreResult(
    MeetingMinutesDraft Draft,
    bool CanOpen,
    bool CanFile,
    string Message);

internal sealed record MeetingDraftArtifactIdentity(
    long FileLength,
    string Sha256);
