using System.Security.Cryptography;
using System.Text;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Sender side of the control-file signature (Epic 12.4). The server signs every file it
/// PUBLISHES in the control folder (access.json, folders.json), so each client's
/// ControlWatcher can check a file is genuinely the owner's, wherever it sits.
///
/// Each signature takes the next value of a named counter from the sequence file, so a
/// replayed older signature can be told apart from the current one.
///
/// If anything fails the file is left unchanged and unsigned: the watcher keeps warning, the
/// operator sees it, nobody is locked out (the 12.4 fail rule).
/// </summary>
public sealed class ControlSigner
{
    /// <summary>
    /// Called fresh for each signature and public-key export; every caller disposes the RSA it gets
    /// back.
    /// </summary>
    private readonly Func<RSA> _loadKey;
    private readonly ControlSequence _seq;
    private readonly Func<DateTime> _now;
    private readonly object _lock = new();
    /// <summary>
    /// Keys are per failure kind and file, so one broken file warns once while another broken file
    /// still warns.
    /// </summary>
    private readonly HashSet<string> _logged = new(StringComparer.Ordinal); // warn once, not forever
    /// <summary>
    /// Caches the first successful export only; a failed load leaves it null, so the next call
    /// tries the key again.
    /// </summary>
    private string? _publicKey;

    public ControlSigner(Func<RSA> loadPrivateKey, ControlSequence sequence, Func<DateTime>? now = null)
    {
        _loadKey = loadPrivateKey;
        _seq = sequence;
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// The signer for a server site: it signs with the server's OWN device key (DeviceKeyStore)
    /// and counts in HomeFolder\control-seq.json. Null when the site is not a server or the
    /// device key could not be read; the caller treats that like no signer at all.
    /// </summary>
    public static ControlSigner? ForSite(FloSyncSite site)
    {
        try
        {
            // Only a server signs; any other site kind gets no signer rather than an exception.
            if (site.Kind != FloSyncSiteKind.Server) return null;
            var ks = DeviceKeyStore.ForSite(site);
            return new ControlSigner(ks.LoadPrivateKey,
                new ControlSequence(Path.Combine(site.HomeFolder, "control-seq.json")));
        }
        catch { return null; }
    }

    /// <summary>base64 of the signing key's SubjectPublicKeyInfo, the same form the site
    /// registry stores and that ControlWatcher.ForSite reads back as the server key. Null when
    /// the key cannot be loaded.</summary>
    public string? PublicKey()
    {
        // The key is not reloaded once its public part is known, so a device key replaced at run
        // time is not picked up here.
        if (_publicKey != null) return _publicKey;
        try
        {
            using var rsa = _loadKey();
            return _publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        }
        catch { return null; }
    }

    /// <summary>
    /// Signs a file currently on disk. Returns whether the file was left signed.
    /// </summary>
    public bool SignFile(string file, string purpose, string counter)
    {
        try
        {
            // A read failure gets its own log key ("read:"), separate from a failure while
            // signing.
            return SignBytes(file, File.ReadAllBytes(file), purpose, counter);
        }
        catch (Exception ex)
        {
            LogOnce("read:" + file,
                $"[FloSync] control: {Path.GetFileName(file)} could not be signed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Signs the given bytes of a file unless a signature by the server's key already verifies
    /// for exactly these bytes and this purpose, so a second pass leaves the file alone.
    /// Returns whether the file was left signed.
    /// </summary>
    public bool CountersignIfNeeded(string file, byte[] bytes, string purpose, string counter)
    {
        try
        {
            var sigFile = FloSyncControlSignature.SigFileOf(file);
            var serverKey = PublicKey();
            // Checked before any signature is read, so without a key nothing is verified or
            // signed.
            if (serverKey == null)
            {
                LogOnce("key", "[FloSync] control: the server key could not be loaded, nothing is signed");
                return false;
            }
            // A signature file over 16384 bytes is not read and not trusted; the file is signed
            // again over it.
            if (File.Exists(sigFile) && new FileInfo(sigFile).Length <= 16384)
            {
                var v = FloSyncControlSignature.Verify(bytes, File.ReadAllText(sigFile), purpose,
                    serverKey, new[] { FloSyncControlSignature.KeyHash(serverKey) }, null);
                if (v.Valid) return true; // the server's record is already here for these exact bytes
            }
            return SignBytes(file, bytes, purpose, counter);
        }
        catch (Exception ex)
        {
            LogOnce("cs:" + file,
                $"[FloSync] control: {Path.GetFileName(file)} could not be countersigned: {ex.Message}");
            return false;
        }
    }

    private bool SignBytes(string file, byte[] bytes, string purpose, string counter)
    {
        // Serialises the counter step and the temp-file write, so two signings never share one
        // ".tmp" path or race on the sequence.
        lock (_lock)
        {
            try
            {
                // Runs before the counter advances, so a refused folder never uses up a sequence
                // value.
                FloSyncWriteGuard.ThrowIfRefused(Path.GetDirectoryName(file));
                // The counter advances before signing; if a later step throws, that value is
                // skipped and never reused.
                var seq = _seq.Next(counter);
                if (seq == null)
                {
                    LogOnce("seq", $"[FloSync] control: the sequence file {_seq.File} cannot be read or written, nothing is signed");
                    return false;
                }
                string json;
                using (var rsa = _loadKey())
                {
                    json = FloSyncControlSignature.Sign(bytes, purpose, seq.Value, _now(), rsa);
                }

                var sigFile = FloSyncControlSignature.SigFileOf(file);
                var tmp = sigFile + ".tmp";
                // Written without a BOM, then moved over the old signature, so a reader sees the
                // whole old or the whole new file, never a partial one.
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                File.Move(tmp, sigFile, true);
                return true;
            }
            catch (Exception ex)
            {
                LogOnce("sign:" + file,
                    $"[FloSync] control: {Path.GetFileName(file)} could not be signed: {ex.Message}");
                return false;
            }
        }
    }

    private void LogOnce(string key, string text)
    {
        // Only the check of the set is locked; the write itself happens outside the lock.
        lock (_logged) { if (!_logged.Add(key)) return; }
        FloSyncLog.WriteWarn(text);
    }
}
