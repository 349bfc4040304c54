/*
 * Declares video generation and lap export, and supplies static helpers that build the pieces of
 * an ideal-lap output file name. These pieces are the sorted session titles, the circuit name with
 * invalid file-name characters removed, the sector mode and count, and extra text. The extra text
 * is "v3", preceded by a hex form of the start/finish point when that point differs from the
 * circuit's original.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;

using Melmevo.DataSource;

using System.IO;

namespace CircuitToolsV3.Interfaces.Services;

public interface IVideoGenerationService
{
    Task Generate(IVideoGenerationSettings settings);
    void ExportLapVideo(ILapExportSettings settings);

    public static string GetFileTitles(int? sessionIndex, ISessionsModel iSessionsModel)
    {
        // A null sessionIndex covers every session from 0 to Count - 1; a given index covers only
        // that session, because start and end are then the same.
        var startIndex = sessionIndex ?? 0;
        var endIndex = sessionIndex ?? iSessionsModel.SessionModels.Count - 1;
        var filenameTitles = new List<string>();
        for (var index = startIndex; index <= endIndex; index++)
        {
            filenameTitles.Add(Path.GetFileNameWithoutExtension(iSessionsModel.SessionModels[index].Key));
        }

        // Titles are sorted before joining, so keys ending in b.vbo and a.vbo give "a+b" whatever
        // their order in SessionModels.
        filenameTitles.Sort();

        return string.Join("+", filenameTitles);
    }

    public static string GetDestinationVideoPath(string sourceFolder, string destinationTitle, string circuitName, SectorGenerationMode sectorType, int numberOfSectors, string additionalFilenameText)
    {
        var sessionDirectory = sourceFolder;
        // The circuit name goes straight after "IdealLap", so the leading dash that
        // SanitiseCircuitName adds separates them. The sector count is added only in Equal mode.
        // Folder C:\S, title a+b, circuit -Spa, Equal, 6 and text v3 give
        // C:\S\a+b-IdealLap-Spa-Equal-6-v3.mp4.
        return Path.Combine(sessionDirectory, $"{destinationTitle}-IdealLap{circuitName}-{sectorType}{(sectorType == SectorGenerationMode.Equal ? $"-{numberOfSectors}" : string.Empty)}{(string.IsNullOrEmpty(additionalFilenameText) ? string.Empty : "-" + additionalFilenameText)}.mp4");
    }

    public static string GetAdditionalText(ISessionsModel iSessionsModel, int? sessionIndex)
    {
        var additionalFilenameText = "v3";
        var vboStartFinishCoordinates = GetIdealLapStartFinishString(iSessionsModel.SessionModels[sessionIndex ?? 0], iSessionsModel);
        if (!string.IsNullOrEmpty(vboStartFinishCoordinates))
        {
            // A non-empty coordinate string goes in front, which gives "<hex>-v3"; otherwise the
            // text stays "v3".
            additionalFilenameText = string.Join("-", vboStartFinishCoordinates, additionalFilenameText);
        }

        return additionalFilenameText;
    }

    public static string GetIdealLapStartFinishString(ISessionModel iSessionModel, ISessionsModel iSessionsModel)
    {
        var returnValue = string.Empty;
        // An empty string comes back whenever StartFinish is null, no current circuit is set, or
        // the point equals the circuit's original start/finish split.
        if (iSessionsModel.StartFinish != null)
        {
            var circuitModel = iSessionsModel.CurrentCircuit;
            if (circuitModel == null)
            {
                return returnValue;
            }

            var startFinishPoint = iSessionsModel.StartFinish ?? iSessionsModel.Splits.FirstOrDefault(s => s.Type == SplitType.StartFinish);
            var originalStartFinish = circuitModel.OriginalSplits.FirstOrDefault(s => s.Type == SplitType.StartFinish);
            if (startFinishPoint == null)
            {
                return returnValue;
            }

            if (startFinishPoint != originalStartFinish)
            {
                // Math.Abs drops the sign and Convert.ToInt64 rounds to the nearest whole number.
                // 3.5 minutes becomes 3500000, which X8 renders as "003567E0". X8 pads to at least
                // eight digits, and the latitude digits come before the longitude digits.
                var latitudeMinutes = Convert.ToInt64(Math.Abs(startFinishPoint.LatitudeMinutes) * 1000000);
                var longitudeMinutes = Convert.ToInt64(Math.Abs(startFinishPoint.LongitudeMinutes) * 1000000);
                var latitudeHex = $"{latitudeMinutes:X8}";
                var longitudeHex = $"{longitudeMinutes:X8}";
                returnValue = latitudeHex + longitudeHex;
            }
        }
        return returnValue;
    }

    public static string SanitiseCircuitName(string circuitLayoutName)
    {
        if (!string.IsNullOrEmpty(circuitLayoutName))
        {
            // Each invalid file-name character is removed in turn, so "Spa: GP" becomes "Spa GP".
            // A name made only of such characters ends up empty and gets no dash.
            circuitLayoutName = Path.GetInvalidFileNameChars().Aggregate(circuitLayoutName, (current, character) => current.Replace(character.ToString(), string.Empty));
            if (!string.IsNullOrEmpty(circuitLayoutName))
            {
                circuitLayoutName = "-" + circuitLayoutName;
            }
        }
        return circuitLayoutName;
    }
}
