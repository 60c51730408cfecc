using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FarmGent.Services;

// FarmGentJs: C# ports of small JavaScript value-coercion helpers
// (String(x), Number(x) and friends) applied to JsonNode values.
public static class FarmGentJs
{
    // String(value): arrays join their items with ",", objects become
    // "[object Object]", and a null node is "null".
    public static string ToJsString(JsonNode node)
    {
        if (node == null)
        {
            return "null";
        }

        switch (node)
        {
            // The explicit null check matters because ToJsString(null) itself returns "null",
            // which a hole must not print.
            case JsonArray arr:
                // JS Array.toString joins with "," and treats null/undefined
                // holes as empty strings (that is how [1,,3] becomes "1,,3").
                return string.Join(",", arr.Select(item => item == null ? "" : ToJsString(item)));
            case JsonObject:
                // JS String({}) === "[object Object]".
                return "[object Object]";
        }

        return node.GetValueKind() switch
        {
            JsonValueKind.String => node.GetValue<string>(),
            JsonValueKind.Number => NumberToString(ParseJsonNumber(node)),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        };
    }

    // String(node ?? "") — null node is "", everything else String()-coerced.
    public static string Text(JsonNode node)
    {
        // Unlike ToJsString, a null node here is "" rather than "null".
        return node == null ? "" : ToJsString(node);
    }

    // String(values?.[key] ?? "") — missing key or explicit null is "".
    public static string Text(JsonObject values, string key)
    {
        return values == null || !values.TryGetPropertyValue(key, out JsonNode node) ? "" : Text(node);
    }

    // A JSON string is trimmed; any other node is String()-coerced as is,
    // and a null node is "".
    public static string TrimmedText(JsonNode node)
    {
        if (node == null)
        {
            return "";
        }

        return node is JsonValue && node.GetValueKind() == JsonValueKind.String
            ? node.GetValue<string>().Trim()
            : ToJsString(node);
    }

    // Same, keyed off values?.[key]; a missing key is "".
    public static string TrimmedText(JsonObject values, string key)
    {
        return values == null || !values.TryGetPropertyValue(key, out JsonNode node)
            ? ""
            : TrimmedText(node);
    }

    // Number(values?.[key]) coercion — a missing key is NaN; present
    // values go through ToNumber.
    public static double Number(JsonObject values, string key)
    {
        // A missing key gives NaN (JS undefined), but an explicit null goes through ToNumber and
        // gives 0.
        return values == null || !values.TryGetPropertyValue(key, out JsonNode node)
            ? double.NaN
            : ToNumber(node);
    }

    // JS Number(x) coercion. Single-element JSON arrays unwrap to their lone
    // element's coercion (Number([5]) === 5); other array shapes are NaN.
    public static double ToNumber(JsonNode node)
    {
        if (node == null)
        {
            return 0; // Number(null) === 0
        }

        switch (node)
        {
            case JsonArray arr:
                if (arr.Count == 0)
                {
                    return 0; // Number([]) === 0
                }
                if (arr.Count == 1)
                {
                    // This goes through the element's string form, as JS does: [" 7 "] gives 7,
                    // [[5]] gives 5, and [true] gives NaN because "true" isn't numeric.
                    return arr[0] == null ? 0 : ToNumber(ToJsString(arr[0]));
                }
                return double.NaN;
            case JsonObject:
                return double.NaN;
        }

        return node.GetValueKind() switch
        {
            JsonValueKind.Number => ParseJsonNumber(node),
            JsonValueKind.String => ToNumber(node.GetValue<string>()),
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => double.NaN,
        };
    }

    // JS Number(string) coercion: empty/whitespace-only strings are 0;
    // Infinity/+Infinity/-Infinity literals, 0x/0o/0b prefixed non-negative
    // hex/octal/binary (no sign), or a decimal literal otherwise.
    // Anything else is NaN.
    public static double ToNumber(string raw)
    {
        string t = (raw ?? "").Trim();
        if (t.Length == 0)
        {
            return 0;
        }

        switch (t)
        {
            case "Infinity":
            case "+Infinity":
                return double.PositiveInfinity;
            case "-Infinity":
                return double.NegativeInfinity;
        }

        int radix = 0;
        // Length over 2 means a bare "0x" falls to the decimal check and is NaN. A leading sign
        // never reaches this branch, so "-0x10" is NaN.
        if (t.Length > 2 && t[0] == '0')
        {
            switch (char.ToLowerInvariant(t[1]))
            {
                case 'b': radix = 2; break;
                case 'o': radix = 8; break;
                case 'x': radix = 16; break;
            }
        }

        if (radix != 0)
        {
            double result = 0;
            foreach (char c in t.AsSpan(2))
            {
                // 99 marks any non-digit so the radix check rejects it. Digits at or above the
                // radix (e.g. "0b2", "0o9") are rejected the same way.
                int digit = c switch
                {
                    >= '0' and <= '9' => c - '0',
                    >= 'a' and <= 'f' => c - 'a' + 10,
                    >= 'A' and <= 'F' => c - 'A' + 10,
                    _ => 99,
                };
                if (digit >= radix)
                {
                    return double.NaN;
                }
                result = result * radix + digit;
            }
            return result;
        }

        // The pattern keeps spellings that double.TryParse accepts but JS doesn't, such as .NET's
        // named infinity and NaN symbols, out of the parse.
        if (!DecimalLiteral.IsMatch(t))
        {
            return double.NaN;
        }

        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? parsed
            : double.NaN;
    }

    // JS String(number) semantics.
    public static string NumberToString(double value)
    {
        if (double.IsNaN(value)) return "NaN";
        if (double.IsPositiveInfinity(value)) return "Infinity";
        if (double.IsNegativeInfinity(value)) return "-Infinity";
        // This also covers -0, which JS prints as "0".
        if (value == 0) return "0";

        double abs = Math.Abs(value);
        // Whole numbers under JS's 1e21 cutoff print as plain digits.
        if (abs < 1e21 && Math.Floor(abs) == abs)
        {
            // For example, 1e20 prints as "100000000000000000000". From 1e21 up, whole numbers
            // take the exponent path below.
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        // "R" gives the shortest round-tripping digits, but in .NET's own
        // exponent notation (e.g. "1.2345678901234E-07"), not JS's.
        // Re-derive JS's exponent format from those digits.
        string roundTrip = value.ToString("R", CultureInfo.InvariantCulture);
        int e = roundTrip.IndexOf('E');
        if (e < 0)
        {
            return roundTrip;
        }

        string mantissa = roundTrip.Substring(0, e);
        string exponentText = roundTrip.Substring(e + 1);
        char sign = exponentText[0] == '-' ? '-' : '+';
        string digits = exponentText.TrimStart('+', '-').TrimStart('0');
        if (digits.Length == 0)
        {
            digits = "0";
        }

        // JS uses fixed-point notation for 1e-6 <= |x| < 1e21;
        // otherwise scientific.
        if (abs >= 1e-6 && abs < 1e21)
        {
            return value.ToString("0.#####################", CultureInfo.InvariantCulture);
        }

        // For example, "1E-07" becomes "1e-7" and "1E+21" becomes "1e+21". The sign is always
        // written and leading exponent zeros are dropped.
        return new StringBuilder(mantissa).Append('e').Append(sign).Append(digits).ToString();
    }

    private static double ParseJsonNumber(JsonNode node)
    {
        // This reads the node's raw JSON text, so every numeric literal converts to double the
        // same way whatever CLR type the node holds.
        string text = node.ToJsonString();
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? parsed
            : double.NaN;
    }

    // Decimal literal: [sign] digits [. digits?] [exponent], or
    // [sign] . digits [exponent] — "3." and ".1" are both valid in JS.
    private static readonly Regex DecimalLiteral = new Regex(
        @"^[+-]?(?:[0-9]+\.?[0-9]*|\.[0-9]+)(?:[eE][+-]?[0-9]+)?$",
        RegexOptions.CultureInvariant);

    public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    public static bool IsString(JsonObject values, string key, string expected)
    {
        return values != null
            && values.TryGetPropertyValue(key, out JsonNode node)
            && node is JsonValue && node.GetValueKind() == JsonValueKind.String
            && node.GetValue<string>() == expected;
    }

    public static bool IsTrue(JsonObject values, string key)
    {
        return values != null
            && values.TryGetPropertyValue(key, out JsonNode node)
            && node is JsonValue && node.GetValueKind() == JsonValueKind.True;
    }

    public static bool IsDeleted(JsonObject values) => IsTrue(values, "_deleted");

    // True when the key is present with a non-null value.
    public static bool IsPresent(JsonObject values, string key)
    {
        // An explicit null counts as absent.
        return values != null && values.TryGetPropertyValue(key, out JsonNode node) && node != null;
    }

    // The value under key when it is a JSON array; null for missing keys,
    // null values, and any other value type.
    public static JsonArray ArrayOf(JsonObject values, string key)
    {
        return values != null && values.TryGetPropertyValue(key, out JsonNode node) ? node as JsonArray : null;
    }

    // A deep copy of the values so later changes don't alias the original;
    // null yields an empty object.
    public static JsonObject Copy(JsonObject values)
    {
        return values == null ? new JsonObject() : (JsonObject)values.DeepClone();
    }
}
