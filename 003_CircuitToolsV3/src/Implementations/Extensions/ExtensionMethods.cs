/*
 * Written for this project: a maths channel expression names channels in a safe, identifier-like
 * form (spaces, dots, brackets and other symbols spelled out as tokens, see StringExtensions); this
 * recovers the channel's own name from it.
 */
namespace CircuitToolsV3.Implementations.Extensions;

internal static class ExtensionMethods
{
    /// <summary>
    /// The channel name a safe name stands for, e.g. "Brake_space_Pressure" gives "Brake Pressure";
    /// a name without tokens is returned as it is.
    /// </summary>
    public static string ExtractOriginalChannelNameFromSafe(this string safeName) => safeName.Detokenize();
}
