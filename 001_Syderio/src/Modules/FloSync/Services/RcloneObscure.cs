using System.Security.Cryptography;
using System.Text;
using static System.Buffer;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// rclone's reversible password scrambling, done in C#, key hard-coded.
/// AES in counter mode with a random iv, the iv written in front of the result and the whole
/// encoded as URL-safe base64 without padding, so the same password scrambles to a different
/// string each time yet comes back the same.
/// Despite the name, this is not safety: anyone with the key can take the password apart in a
/// second; it only keeps the password out of plain sight.
/// </summary>
public static class RcloneObscure
{
    private static readonly byte[] Key =
    [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    ];

    public static string Obscure(string plain)
    {
        // A null password is scrambled as empty, giving just the encoded iv.
        var data = Encoding.UTF8.GetBytes(plain ?? "");
        var iv = RandomNumberGenerator.GetBytes(16);
        var cipher = Ctr(iv, data);
        var all = new byte[16 + cipher.Length];
        BlockCopy(iv, 0, all, 0, 16);
        BlockCopy(cipher, 0, all, 16, cipher.Length);
        // Standard base64 made URL-safe with trailing '=' dropped; a 16-byte iv alone encodes to
        // 24 chars minus 2 pads, so 22.
        return Convert.ToBase64String(all).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static string? Reveal(string? obscured)
    {
        if (string.IsNullOrEmpty(obscured)) return null;
        try
        {
            var s = obscured.Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            var all = Convert.FromBase64String(s);
            // Anything shorter than the iv cannot have come from Obscure.
            if (all.Length < 16) return null;
            var iv = new byte[16];
            BlockCopy(all, 0, iv, 0, 16);
            var cipher = new byte[all.Length - 16];
            BlockCopy(all, 16, cipher, 0, cipher.Length);
            return Encoding.UTF8.GetString(Ctr(iv, cipher));
        }
        catch
        {
            // Malformed base64 or bad UTF-8 gives null, the same as empty input, so callers cannot
            // tell them apart.
            return null;
        }
    }

    private static byte[] Ctr(byte[] iv, byte[] data)
    {
        var counter = (byte[])iv.Clone();
        var output = new byte[data.Length];
        var ks = new byte[16];
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var enc = aes.CreateEncryptor();
        for (var off = 0; off < data.Length; off += 16)
        {
            enc.TransformBlock(counter, 0, 16, ks, 0);
            // The last block may be partial; only that many keystream bytes are used, so output
            // length equals input length.
            var n = Math.Min(16, data.Length - off);
            for (var i = 0; i < n; i++) output[off + i] = (byte)(data[off + i] ^ ks[i]);
            // Adds one to the counter as a 128-bit big-endian number, carrying leftward; it must
            // match rclone's counter or Reveal breaks.
            for (var i = 15; i >= 0; i--)
            {
                counter[i]++;
                if (counter[i] != 0) break;
            }
        }
        return output;
    }
}
