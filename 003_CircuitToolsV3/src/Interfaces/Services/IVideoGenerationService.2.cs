/*
 * Declares asynchronous video generation and synchronous lap video export, and supplies static
 * helpers that build the generated video's file name. GetFileTitles, SanitiseCircuitName and
 * GetAdditionalText produce the pieces that GetDestinationVideoPath joins into one .mp4 path.
 * GetAdditionalText in turn calls GetIdealLapStartFinishString for an optional hex code of a moved
 * start/finish line. ZoomLevelChangedMessage carries a displayed range and a callback, and is
 * built only through its Create method.
 */
using System.IO;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;
using Melmevo.DataTypes;

namespace CircuitToolsV3.Interfaces.Services
{
    public interface IVideoGenerationService
    {
        Task Generate(IVideoGenerationSettings settings);

        void ExportLapVideo(ILapExportSettings settings);

        /// <summary>
        /// The first session is followed by all later sessions joined by a '+'
        /// </summary>
        static string GetFileTitles(int? sessionIndex, ISessionsModel iSessionsModel)
        {
            // A session index selects just that session, while null selects every session from 0
            // to Count - 1. With null and no sessions, endIndex is -1, the loop never runs and the
            // result is an empty string.
            var startIndex = sessionIndex ?? 0;
            var endIndex = sessionIndex ?? iSessionsModel.SessionModels.Count - 1;
            var destinationTitles = new List<string>();

            for (var i = startIndex; i <= endIndex; i++)
            {
                destinationTitles.Add(Path.GetFileNameWithoutExtension(iSessionsModel.SessionModels[i].Key));
            }

            // Sorting makes the title independent of session order: sessions "b.vbo" and "a.vbo"
            // give "a+b".
            destinationTitles.Sort();

            return string.Join("+", destinationTitles);
        }

        static string GetDestinationVideoPath(string sourceFolder, string destinationTitle, string circuitName, SectorGenerationMode sectorType, int numberOfSectors, string additionalFilenameText)
        {
            var folder = sourceFolder;
            // circuitName is inserted right after "IdealLap" with no separator, which fits
            // SanitiseCircuitName's leading '-'. Example: folder C:\v, title a+b, circuit
            // "-Track", mode Equal, 6 sectors and text "v3" give
            // C:\v\a+b-IdealLap-Track-Equal-6-v3.mp4. Other modes omit the sector count.
            return Path.Combine(folder, $@"{destinationTitle}-IdealLap{circuitName}-{sectorType}{(sectorType == SectorGenerationMode.Equal ? $"-{numberOfSectors}" : string.Empty)}{(string.IsNullOrEmpty(additionalFilenameText) ? string.Empty : "-" + additionalFilenameText)}.mp4");
        }

        static string GetAdditionalText(ISessionsModel iSessionsModel, int? sessionIndex)
        {
            // No Need to create a setting for this at this time.
            var sAdditionalText = "v3";

            // Add gate position to the filename
            var sGatePos = GetIdealLapStartFinishString(iSessionsModel.SessionModels[sessionIndex ?? 0], iSessionsModel);
            // With a gate code the result is the code, a '-' and "v3". Otherwise the result is
            // just "v3".
            if (!string.IsNullOrEmpty(sGatePos))
            {
                sAdditionalText = string.Join("-", [sGatePos, sAdditionalText]);
            }

            return sAdditionalText;
        }

        /// <summary>
        /// Returns the latitude and longitude of the start/finish line, in unsigned hexadecimal with some padding to the left.
        /// </summary>
        /// <returns>A string containing 16 hexadecimal characters</returns>
        static string GetIdealLapStartFinishString(ISessionModel iSessionModel, ISessionsModel iSessionsModel)
        {
            var returnString = string.Empty;

            // A code comes back only when a start/finish split exists, a circuit is selected, and
            // that split differs, by its type's != operator, from the selected circuit's original
            // start/finish split. Every other path returns an empty string.
            var existingSplitPoint = iSessionsModel.StartFinish;
            if (existingSplitPoint is not null) // There is an existing split point
            {
                var selectedCircuitModel = iSessionsModel.CircuitModels.FirstOrDefault(c => c.IsSelected);
                if (selectedCircuitModel is null)
                {
                    return returnString;
                }

                var splitPoint = iSessionsModel.StartFinish ?? iSessionsModel.Splits.FirstOrDefault(s => s.Type is SplitType.StartFinish);
                var originalSplitPoint = selectedCircuitModel.OriginalSplits.FirstOrDefault(s => s.Type is SplitType.StartFinish);

                if (splitPoint is null)
                {
                    return returnString;
                }

                if (existingSplitPoint != originalSplitPoint)
                {
                    // Math.Abs drops the sign, so north and south, or east and west, give the same
                    // digits. Minutes are scaled to millionths and rounded by Convert.ToInt64: for
                    // example, 0.000016 minutes becomes 16, written as 00000010.
                    var latitudeMicroMinutes = Convert.ToInt64(Math.Abs((double)splitPoint.LatitudeMinutes) * 1000000);
                    var longitudeMicroMinutes = Convert.ToInt64(Math.Abs((double)splitPoint.LongitudeMinutes) * 1000000);

                    // X8 writes uppercase hex padded to at least eight digits. Magnitudes up to
                    // 4294.967295 minutes fit in eight.
                    var latitudeHex = $"{latitudeMicroMinutes:X8}";
                    var longitudeHex = $"{longitudeMicroMinutes:X8}";

                    returnString = latitudeHex + longitudeHex;
                }
            }

            return returnString;
        }

        static string SanitiseCircuitName(string circuitLayoutName)
        {
            // Track name sanitisation
            if (!string.IsNullOrEmpty(circuitLayoutName))
            {
                // Each invalid file-name character is removed in turn. For example, "A/B" becomes
                // "AB", since '/' is invalid in file names.
                circuitLayoutName = Path.GetInvalidFileNameChars().Aggregate(circuitLayoutName, (current, character) => current.Replace(character.ToString(), string.Empty));

                // If nothing remains, no '-' is added, so the path gets no circuit part. Null or
                // empty input comes back unchanged.
                if (!string.IsNullOrEmpty(circuitLayoutName))
                {
                    circuitLayoutName = "-" + circuitLayoutName;
                }
            }

            return circuitLayoutName;
        }
    }

    public class ZoomLevelChangedMessage
    {
        /// <summary>
        /// Assigned only in the private constructor, so a message's range is fixed once it is
        /// created.
        /// </summary>
        public Range<double> DisplayedRange { get; private set; }

        public Action CallBack { get; }

        public static ZoomLevelChangedMessage Create(Range<double> displayedRange, Action callBack)
        {
            return new ZoomLevelChangedMessage(displayedRange, callBack);
        }

        private ZoomLevelChangedMessage(Range<double> displayedRange, Action callBack)
        {
            DisplayedRange = displayedRange;
            CallBack = callBack;
        }
    }
}
