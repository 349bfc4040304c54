using System;

namespace CircuitToolsV3.Implementations.Extensions
{
    internal static class SymbolEscapeExtensions
    {
        public static string EscapeSymbols(this string plaintext)
        {
            return plaintext.Replace(" ", "_space_")
              .Replace(".", "_dot_")
              .Replace(@"\", "_backslash_")
              .Replace("(", "_openbracket_")
              .Replace(")", "_closebracket_")
              .Replace(",", "_comma_")
              .Replace("#", "_hashsymbol_")
              .Replace("@", "_atsymbol_")
              .Replace(";", "_semicolonsymbol_")
              .Replace("\r", "_carriagereturn_")
              .Replace("\n", "_newline_");
        }
    }
}
