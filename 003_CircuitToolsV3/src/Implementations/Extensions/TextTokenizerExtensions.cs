/*
 * Escapes text by replacing each non-ASCII character with _u followed by its code and _, and
 * replacing space, dot, backslash, brackets, comma, hash, at, semicolon, CR and LF with named
 * underscore tokens. All other ASCII characters pass through unchanged. DetokenizeText reverses
 * this in one regex pass.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CircuitToolsV3.Implementations.ViewModels;
using System.Linq;
using System.Xml.Linq;

namespace CircuitToolsV3.Implementations.Extensions
{
    internal static class TextTokenizerExtensions
    {
        /// <summary>
        /// Code escaping runs first, so the later replacements only ever see ASCII; "é." becomes
        /// "_u233__dot_". Codes are taken per UTF-16 char, so a surrogate pair becomes two tokens.
        /// </summary>
        public static string TokenizeText(this string plaintext) => string.Concat(plaintext.Select(c => c <= 127 ? c.ToString() : $"_u{(int)c}_")).Replace(" ", "_space_").Replace(".", "_dot_").Replace("\\", "_backslash_")
                .Replace("(", "_openbracket_").Replace(")", "_closebracket_").Replace(",", "_comma_").Replace("#", "_hashsymbol_").Replace("@", "_atsymbol_").Replace(";", "_semicolonsymbol_").Replace("\r", "_carriagereturn_").Replace("\n", "_newline_");

        /// <summary>
        /// Group 1 holds the digits of a numeric token and is turned back into that char; each
        /// named token maps back to its single character.
        /// </summary>
        public static string DetokenizeText(this string tokenized) => Regex.Replace(tokenized, @"_(?:u(\d+)|space|dot|backslash|openbracket|closebracket|comma|hashsymbol|atsymbol|semicolonsymbol|carriagereturn|newline)_", m => m.Groups[1].Success ? ((char)int.Parse(m.Groups[1].Value)).ToString() : m.Value.Replace("_space_", " ").Replace("_dot_", ".")
                .Replace("_backslash_", "\\").Replace("_openbracket_", "(").Replace("_closebracket_", ")").Replace("_comma_", ",").Replace("_hashsymbol_", "#").Replace("_atsymbol_", "@").Replace("_semicolonsymbol_", ";").Replace("_carriagereturn_", "\r").Replace("_newline_", "\n"));
    }
}
