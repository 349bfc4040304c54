/*
 * Encodes text into identifier-like tokens and decodes it back. Tokenize first replaces every
 * character above code 127 with _u, its decimal code and _, then spells out spaces, dots,
 * backslashes, brackets and a few other symbols as named tokens. Detokenize undoes the code
 * escapes and the named tokens together, in one left-to-right scan.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace CircuitToolsV3.Implementations.Extensions;

internal static class StringExtensions
{
    public static string Tokenize(this string plaintext)
    {
        // For example, "Lap 1.5" becomes "Lap_space_1_dot_5", and é (233) becomes _u233_.
        string tokenized = string.Concat(plaintext.Select(c => c > 127 ? $"_u{(int)c}_" : c.ToString()));
        return tokenized
                    .Replace(" ", "_space_")
                    .Replace(".", "_dot_")
                    .Replace("\\", "_backslash_")
                    .Replace("(", "_openbracket_")
                    .Replace(")", "_closebracket_")
                    .Replace(",", "_comma_")
                    .Replace("#", "_hashsymbol_")
                    .Replace("@", "_atsymbol_")
                    .Replace(";", "_semicolonsymbol_")
                    .Replace("\r", "_carriagereturn_")
                    .Replace("\n", "_newline_");
    }

    public static string Detokenize(this string tokenized)
    {
        // Each matched number is parsed and cast back to a single char; named tokens are matched in the same scan and decoded there.
        return Regex.Replace(tokenized, @"_u(\d+)_|_(?:space|dot|backslash|openbracket|closebracket|comma|hashsymbol|atsymbol|semicolonsymbol|carriagereturn|newline)_", m => m.Groups[1].Success ? ((char)int.Parse(m.Groups[1].Value)).ToString() : m.Value
            .Replace("_space_", " ")
            .Replace("_dot_", ".")
            .Replace("_backslash_", "\\")
            .Replace("_openbracket_", "(")
            .Replace("_closebracket_", ")")
            .Replace("_comma_", ",")
            .Replace("_hashsymbol_", "#")
            .Replace("_atsymbol_", "@")
            .Replace("_semicolonsymbol_", ";")
            .Replace("_carriagereturn_", "\r")
            .Replace("_newline_", "\n"));
    }
}
