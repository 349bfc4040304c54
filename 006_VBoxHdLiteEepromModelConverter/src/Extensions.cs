/*
 * Decodes bytes as UTF-8 and strips trailing NUL padding, so "ABC\0\0" becomes "ABC".
 */
using System.Text;

namespace VBoxHdLite.EepromModelConverter;

internal static class Extensions
{
    internal static string AsStringAndTrim(this byte[] bytes)
    {
        string result = Encoding.UTF8.GetString(bytes);
        result = result.TrimEnd('\0');
        return result;
    }
}
