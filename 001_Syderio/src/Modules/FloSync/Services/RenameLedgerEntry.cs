/*
 * Declares an immutable record holding one entry: folder, three names, a hash string and a time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed record RenameLedgerEntry(
    string Folder, string OldName, string OriginalName, string NewName, string Sha256, DateTime Utc);
