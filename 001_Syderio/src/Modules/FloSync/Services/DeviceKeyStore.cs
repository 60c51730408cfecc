/*
 * Creates and keeps one RSA device key pair per folder. The private key is stored as PKCS#8 bytes
 * passed through Dpapi.Protect, and the public key as base64 SubjectPublicKeyInfo text in ASCII.
 * ForSite picks the folder and scope from the site, EnsureKeyPair returns the existing public key
 * or generates a new pair, and LoadPrivateKey rebuilds an RSA object from the stored private key.
 */
using System.Security.Cryptography;
using System.Text;

namespace Syderio.Modules.FloSync.Services;

public sealed class DeviceKeyStore
{
    public const int KeyBits = 3072;
    private const string PrivateFileName = "device-rsa.key";
    private const string PublicFileName = "device-rsa.pub";

    private readonly string _folder;
    private readonly bool _machineScope;
    /// <summary>
    /// The lock is per instance, so it only serializes EnsureKeyPair calls made on the same store
    /// object.
    /// </summary>
    private readonly object _lock = new();

    public DeviceKeyStore(string folder, bool machineScope = false)
    {
        _folder = folder;
        _machineScope = machineScope;
    }

    public string Folder => _folder;
    public bool MachineScope => _machineScope;

    public string PrivatePath => Path.Combine(_folder, PrivateFileName);
    public string PublicPath => Path.Combine(_folder, PublicFileName);

    public static DeviceKeyStore ForSite(FloSyncSite site)
    {
        // Server sites keep keys under their own home folder with machine scope; other sites use a
        // "keys" folder beside the home folder and take the scope from MachineMode.
        if (site.Kind == FloSyncSiteKind.Server)
            return new DeviceKeyStore(Path.Combine(site.HomeFolder, "keys"), machineScope: true);

        // For example, the home "C:\Data\Home\" gives "C:\Data\keys"; a home at a drive root has
        // no parent and uses DefaultDesktopFolder instead.
        string? parent = Path.GetDirectoryName(site.HomeFolder.TrimEnd('\\'));
        return new DeviceKeyStore(parent == null ? DefaultDesktopFolder : Path.Combine(parent, "keys"), site.MachineMode);
    }

    public static string DefaultDesktopFolder => Path.Combine(FloSyncStateRoot.Folder, "keys");

    public bool HasKey => File.Exists(PrivatePath) && File.Exists(PublicPath);

    public string EnsureKeyPair()
    {
        lock (_lock)
        {
            // If the public key file is present but invalid, the method falls through and both
            // files are regenerated, which replaces the existing private key.
            if (HasKey)
            {
                string? existing = ReadPublicKey();
                if (existing != null) return existing;
            }

            Directory.CreateDirectory(_folder);
            using var rsa = RSA.Create(KeyBits);
            byte[] pkcs8 = rsa.ExportPkcs8PrivateKey();
            string publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
            try
            {
                string tmp = PrivatePath + ".tmp";
                // The private key is written first, so a failure before the public file is in
                // place leaves HasKey false and the next call generates a new pair.
                File.WriteAllBytes(tmp, Dpapi.Protect(pkcs8, _machineScope));
                File.Move(tmp, PrivatePath, overwrite: true);
                string tmpPub = PublicPath + ".tmp";
                File.WriteAllText(tmpPub, publicKey, Encoding.ASCII);
                File.Move(tmpPub, PublicPath, overwrite: true);
            }
            finally
            {
                // The unprotected PKCS#8 buffer is cleared even if a write throws.
                CryptographicOperations.ZeroMemory(pkcs8);
            }
            return publicKey;
        }
    }

    public string? ReadPublicKey()
    {
        try
        {
            if (!File.Exists(PublicPath)) return null;
            string text = File.ReadAllText(PublicPath, Encoding.ASCII).Trim();
            return DeviceKeys.IsValidPublicKey(text) ? text : null;
        }
        catch { return null; }
    }

    public string? Fingerprint()
    {
        string? key = ReadPublicKey();
        return key == null ? null : DeviceKeys.Fingerprint(key);
    }

    /// <summary>
    /// Throws when the file is missing or cannot be unprotected; the caller owns the returned RSA
    /// and must dispose it.
    /// </summary>
    public RSA LoadPrivateKey()
    {
        byte[] pkcs8 = Dpapi.Unprotect(File.ReadAllBytes(PrivatePath), _machineScope);
        try
        {
            var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(pkcs8, out _);
            return rsa;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }
}
