using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Device ID: 52 base32 data characters plus one check character per
/// 13-character block, so typing errors are detected.
/// </summary>
public static class DeviceIdCheck
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>Luhn-style mod-32 check char for a 13-character base32 block.</summary>
    public static char CheckChar(string block)
    {
        var factor = 1;
        var sum = 0;
        foreach (var ch in block)
        {
            var v = Alphabet.IndexOf(ch);
            if (v < 0) throw new ArgumentException("not base32");
            var addition = factor * v;
            // Weights alternate 1, 2, 1, ... starting at 1 for the first character.
            factor = factor == 2 ? 1 : 2;
            // Adds the base-32 digits of the product, e.g. v=20 with weight 2 gives 40, which is
            // 1+8=9.
            sum += addition / 32 + addition % 32;
        }
        // Chosen so sum plus check is 0 mod 32; the outer % maps a sum already divisible by 32 to
        // 'A'.
        return Alphabet[(32 - sum % 32) % 32];
    }

    /// <summary>Build AAAAAAA-AAAAAAA-... (56 chars in 8 groups of 7).</summary>
    public static string Build(string data52)
    {
        if (data52.Length != 52) throw new ArgumentException("need 52 characters");
        var flat = new StringBuilder();
        for (var block = 0; block < 4; block++)
        {
            var b = data52.Substring(block * 13, 13);
            // Each block of 13 plus its check character makes 14, so the four blocks give 56
            // characters.
            flat.Append(b).Append(CheckChar(b));
        }
        return string.Join("-",
            Enumerable.Range(0, 8).Select(i => flat.ToString(i * 7, 7)));
    }

    /// <summary>True when all four check characters fit their blocks.</summary>
    public static bool HasValidCheckChars(string id)
    {
        try
        {
            // Dashes are dropped anywhere, so the group layout is not checked; a null or lowercase
            // ID is caught and reported as false.
            var clean = id.Replace("-", "");
            if (clean.Length != 56) return false;
            for (var block = 0; block < 4; block++)
                if (CheckChar(clean.Substring(block * 14, 13)) != clean[block * 14 + 13])
                    return false;
            return true;
        }
        catch { return false; }
    }
}
