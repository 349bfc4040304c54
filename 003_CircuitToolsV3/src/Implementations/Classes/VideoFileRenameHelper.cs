/*
 * String and file helpers for renaming video files named after a recording's base name plus a
 * numeric suffix, and for moving the .metadata file that sits beside a .vbo. Prefix tests ignore
 * case, and everything after the base name must pass char.IsDigit. Extensions are passed without a
 * dot and appended after one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CircuitToolsV3.Implementations.Classes;

public static class VideoFileRenameHelper
{
    public static bool IsUnderscorePattern(string currentAviName)
    {
        return currentAviName.EndsWith("_");
    }

    public static string ExtractNumericSuffix(string sourceFileTitle, string currentAviName)
    {
        if (sourceFileTitle.Length > currentAviName.Length &&
            sourceFileTitle.StartsWith(currentAviName, StringComparison.InvariantCultureIgnoreCase))
        {
            string remainder = sourceFileTitle[currentAviName.Length..];
            // For example, base "Run" with title "Run0012" gives "0012", while "Run12a" gives
            // null, as does a title no longer than the base.
            if (remainder.Length > 0 && remainder.All(char.IsDigit))
            {
                return remainder;
            }
        }

        return null;
    }

    public static string GetExpectedAviFileName(string sourceFileTitle, string currentAviName, string aviFileExtension)
    {
        string numericSuffix = ExtractNumericSuffix(sourceFileTitle, currentAviName);
        if (numericSuffix != null)
        {
            return currentAviName + numericSuffix + "." + aviFileExtension;
        }

        return null;
    }

    public static IEnumerable<string> FilterAviStyleFiles(IEnumerable<string> filePaths, string currentAviName)
    {
        return filePaths.Where(f =>
        {
            string nameWithoutExt = Path.GetFileNameWithoutExtension(f);
            // Requiring a longer name keeps the remainder non-empty, so a file named exactly like
            // the base is excluded; the filter is lazy and runs on enumeration.
            if (nameWithoutExt.Length <= currentAviName.Length)
            {
                return false;
            }
            if (!nameWithoutExt.StartsWith(currentAviName, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            string remainder = nameWithoutExt[currentAviName.Length..];
            return remainder.All(char.IsDigit);
        });
    }

    public static string GenerateNewVideoFileName(string currentVideoFileName, string currentAviName, string newAviName, bool isUnderscorePattern, string aviFileExtension)
    {
        string newVideoFileName;
        if (isUnderscorePattern)
        {
            // Every case-insensitive occurrence is replaced, so "Run_0012" with "Run_" changed to
            // "Test_" gives "Test_0012".
            newVideoFileName = currentVideoFileName.Replace(currentAviName, newAviName, StringComparison.InvariantCultureIgnoreCase);
        }
        else
        {
            // The first currentAviName.Length characters are dropped and the rest is kept, so
            // "Run0012" with base "Run" and new name "Lap" gives "Lap0012".
            string suffix = currentVideoFileName.Length > currentAviName.Length
                ? currentVideoFileName[currentAviName.Length..]
                : string.Empty;
            newVideoFileName = newAviName + suffix;
        }
        return newVideoFileName + "." + aviFileExtension;
    }

    public static bool MoveMetadataSidecar(string sourceVboPath, string destinationVboPath)
    {
        string sourceMetadataPath = Path.ChangeExtension(sourceVboPath, ".metadata");
        if (!File.Exists(sourceMetadataPath))
        {
            return false;
        }
        string destinationMetadataPath = Path.ChangeExtension(destinationVboPath, ".metadata");
        // An existing destination sidecar is never overwritten; false means nothing moved, and
        // File.Move errors reach the caller.
        if (File.Exists(destinationMetadataPath))
        {
            return false;
        }
        File.Move(sourceMetadataPath, destinationMetadataPath);
        return true;
    }
}
