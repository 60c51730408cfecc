// CloudHandover.cs - who the cloud sync is handed to.

using System.Security.Cryptography;
using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Who it is being handed to, as the owner sees it when they pick them.</summary>
public sealed record HandoverTarget(string DeviceId, string Name, string Machine,
                                    string PublicKey, string Fingerprint, bool IsThisPc,
                                    bool IsServer);
