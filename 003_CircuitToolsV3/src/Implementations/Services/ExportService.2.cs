/*
 * Writes lap data out in three ways. First, a reference-lap file built from the selected reference
 * lap's samples. Second, per-lap copies of a space-separated session file, cut between each lap's
 * start and end sync times with the times renumbered. Third, one CSV per loaded session holding
 * every channel of every sample. The reference and CSV exports read samples through the session
 * models and share the static helpers at the end. The lap-file export works on the raw text lines
 * instead. ExportAllLapsAndChannels also stores a LapNumber calculated channel on every sample it
 * writes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.LapTiming;
using Melmevo.Maths;

namespace CircuitToolsV3.Implementations.Services
{
    public class ExportService : ServiceBase, ILapExporter
    {
        /// <summary>
        /// Supplies the reference lap selection whose Key locates the lap to export.
        /// </summary>
        private readonly ISessionsViewModel _sessionsViewModel;
        /// <summary>
        /// Resolves that key to its session and lap models.
        /// </summary>
        private readonly ISessionService _sessionService;

        public ExportService(ISessionsViewModel iSessionsViewModel, ISessionService iSessionService)
        {
            _sessionsViewModel = iSessionsViewModel;
            _sessionService = iSessionService;
        }

        /// <summary>
        /// Returns without saving when no reference lap is selected, when its key matches no
        /// session or lap, or when the sessions model has no start/finish split.
        /// </summary>
        public void ExportReferenceLap(string filename)
        {
            if (_sessionsViewModel.ReferenceLapViewModel == null)
            {
                return;
            }

            (var iSessionModel, var iLapModel) = _sessionService.GetSessionModelAndLapModelMatchingKey(_sessionsViewModel.ReferenceLapViewModel.Key);
            if (iSessionModel == null || iLapModel == null)
            {
                return;
            }

            // Sample times are in seconds, so scaling by 1000 turns each point's time into a
            // millisecond offset from the first sample. For example, 120.5 s against a 100.0 s
            // start gives 20500. Indexing [0] requires the lap to have at least one sample.
            var startTime = iLapModel.SampleModels[0].GetChannelValue(VBoxChannel.Time) * 1000;

            // Splits is a new list copied from the global splits, so the inserts below leave the
            // global list untouched. Lap time and base point are scaled to integers: 92.345 s
            // becomes 92345, and a longitude of -1.23456 becomes -123456, truncated toward zero.
            RefFile refFile = new()
            { 
                Splits = Global.Instance.Splits.ToList(),
                IsFixedReference = false,
                LapTime = (uint)(iLapModel.Duration * 1000),
                BasePoint = new(
                    (long)(int)((double)BasePoint.Longitude * 100000),
                    (long)(int)((double)BasePoint.Latitude * 100000),
                    BasePoint.Ratio),
                DataPoints = iLapModel.SampleModels.Select((s, i) =>
                {
                    // X and Y are metres relative to BasePoint; each sample's index and speed are
                    // stored alongside.
                    var point = GetSamplePoint(s);
                    return new RefFileDataPoint(
                        point.X,
                        point.Y,
                        (uint)((s.GetChannelValue(VBoxChannel.Time) * 1000) - startTime),
                        (uint)i,
                        s.GetChannelValue(VBoxChannel.Speed));
                }).ToArray()
            };

            ISessionsModel iSessionsModel = IServiceHelper.GetService<ISessionsModel>();
            if (iSessionsModel.StartFinish is null)
            {
                return;
            }

            // The start/finish split goes ahead of the other splits. A separate finish is appended
            // last only when the start is a line and the finish is a finish line.
            if (iSessionsModel.StartFinish.Type is SplitType.StartFinish or SplitType.StartFinishLine)
            {
                refFile.Splits.Insert(0, iSessionsModel.StartFinish);
            }

            if (iSessionsModel.StartFinish.Type == SplitType.StartFinishLine && iSessionsModel.Finish?.Type == SplitType.FinishLine)
            {
                refFile.Splits.Add(iSessionsModel.Finish);
            }

            // The count is taken from the final array just before saving.
            refFile.DataPointCount = (uint)refFile.DataPoints.Length;
            RefFileParser.Save(refFile, filename);
        }

        /// <summary>
        /// Writes one file per lap next to the session file, named session name plus lap name with
        /// the same extension, replacing any existing file. Laps with a NaN key time, or with no
        /// matching start row, produce no file.
        /// </summary>
        public void ExportLapVbos(ILapExportSettings iLapExportSettings)
        {
            var allines = File.ReadAllLines(iLapExportSettings.SessionFilename).ToList();
            var headerLine = allines.FindIndex(s => string.Equals("[header]", s, StringComparison.InvariantCultureIgnoreCase));
            var avifileindexLine = allines.FindIndex(headerLine, s => string.Equals("avifileindex", s, StringComparison.InvariantCultureIgnoreCase));
            var avisynctimeLine = allines.FindIndex(avifileindexLine - headerLine - 1, s => string.Equals("avisynctime", s, StringComparison.InvariantCultureIgnoreCase));
            var avifileindexIndex = avifileindexLine - headerLine - 1;
            var avisynctimeIndex = avisynctimeLine - headerLine - 1;
            var aviLine = allines.FindIndex(avisynctimeLine - headerLine - 1, s => string.Equals("[avi]", s, StringComparison.InvariantCultureIgnoreCase));
            var dataLine = allines.FindIndex(s => string.Equals("[data]", s, StringComparison.InvariantCultureIgnoreCase));

            var builder = new StringBuilder();

            foreach (var lapInfo in iLapExportSettings.LapInfo)
            {
                if (double.IsNaN(lapInfo.StartKeyTime) || double.IsNaN(lapInfo.EndKeyTime))
                {
                    continue;
                }

                builder.Clear();

                var lapName = Path.GetFileNameWithoutExtension(iLapExportSettings.SessionFilename) + '-' + lapInfo.Name;
                // The line after [avi] is rewritten with this lap's name before the header block
                // is copied, so each output file carries its own name there.
                allines[aviLine + 1] = lapName + '_';

                // Copies everything up to and including the [data] line unchanged.
                for (int i = 0; i <= dataLine; i++)
                {
                    builder.AppendLine(allines[i]);
                }

                // Key times are seconds, while the file's sync column is compared in milliseconds.
                var startSycTime = lapInfo.StartKeyTime * 1000;
                var endSyncTime = lapInfo.EndKeyTime * 1000;

                var currentPosition = dataLine + 1;
                var found = false;

                var timeDelta = 0d;
                // Declared outside the search loop so the matched row's fields are reused as the
                // first row written below.
                var fields = Array.Empty<string>();

                // Looks for the first row whose sync time equals the lap start within 1e-11 and
                // whose file index equals the start index. The file's last line is never examined
                // here.
                while (!found && currentPosition < allines.Count - 1)
                {
                    fields = allines[currentPosition].Split(' ');
                    var syncTime = double.Parse(fields[avisynctimeIndex], CultureInfo.InvariantCulture);
                    var aviIndex = int.Parse(fields[avifileindexIndex]);

                    if (syncTime.Compare(startSycTime, 1e-11) == ValueIs.Equal && aviIndex == lapInfo.StartAviIndex)
                    {
                        found = true;
                        // The small difference allowed by the tolerance is carried into every
                        // renumbered time.
                        timeDelta = syncTime - startSycTime;
                    }
                    else
                    {
                        currentPosition++;
                    }
                }

                if (!found)
                {
                    continue;
                }

                var row = 0;
                var samplePeriod = iLapExportSettings.SampleInterval * 1000;

                // Copies rows from the start row until a row in the end file index reaches the end
                // sync time; that row is not written. Without such a row, copying runs to the end
                // of the file.
                while (currentPosition < allines.Count)
                {
                    var syncTime = double.Parse(fields[avisynctimeIndex], CultureInfo.InvariantCulture);
                    var aviIndex = int.Parse(fields[avifileindexIndex]);

                    if (aviIndex == lapInfo.EndAviIndex && syncTime >= endSyncTime)
                    {
                        break;
                    }

                    // Sync times are renumbered at the export sample interval rather than copied.
                    // With SampleInterval 0.1, rows get 000000000, 000000100, 000000200, and every
                    // row's file index becomes 0001.
                    var syncTimeString = (samplePeriod * row++ + timeDelta).ToString("000000000");
                    fields[avisynctimeIndex] = syncTimeString;
                    fields[avifileindexIndex] = "0001";
                    builder.AppendLine(string.Join(' ', fields));
                    currentPosition++;

                    if (currentPosition == allines.Count)
                    {
                        break;
                    }

                    fields = allines[currentPosition].Split(' ');
                }

                builder.AppendLine();

                var filename = Path.Combine(Path.GetDirectoryName(iLapExportSettings.SessionFilename) ?? string.Empty, lapName + Path.GetExtension(iLapExportSettings.SessionFilename));
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
                File.WriteAllText(filename, builder.ToString());
            }

            // Sends an empty progress status with zero values once every lap has been handled.
            IServiceHelper.Send(ProgressStatusMessage.Create(string.Empty, 0, 0));
        }

        /// <summary>
        /// Writes one CSV per loaded session into the directory of that session's Key, named
        /// session-export-01.csv, -02 and so on by session position.
        /// </summary>
        public void ExportAllLapsAndChannels()
        {
            var iSessionsModel = IServiceHelper.GetService<ISessionsModel>();

            var stringBuilder = new StringBuilder();

            for (var sessionIndex = 0; sessionIndex < iSessionsModel.SessionModels.Count; sessionIndex++)
            {
                stringBuilder.Clear();

                var iSessionModel = iSessionsModel.SessionModels[sessionIndex];

                for (var lapIndex = 0; lapIndex < iSessionModel.LapModels.Count; lapIndex++)
                {
                    var iLapModel = iSessionModel.LapModels[lapIndex];

                    for (int sampleIndex = 0; sampleIndex < iLapModel.SampleModels.Count; sampleIndex++)
                    {
                        var iSampleModel = iLapModel.SampleModels[sampleIndex];
                        // Each sample gets a 1-based LapNumber calculated channel before anything
                        // is appended, so the header and values built from it already include that
                        // value.
                        iSampleModel.SetCalculatedChannel(iLapModel.Session, "LapNumber", lapIndex + 1);

                        // Column names come only from the first sample of the first lap; if that
                        // lap has no samples, the file gets no header row.
                        if (lapIndex == 0 && sampleIndex == 0)
                        {
                            AppendChannelNames(stringBuilder, iSampleModel);
                        }

                        AppendChannelValues(stringBuilder, iSampleModel);
                    }
                }

                File.WriteAllText(Path.Combine(Path.GetDirectoryName(iSessionModel.Key) ?? string.Empty, $"session-export-{sessionIndex + 1:00}.csv"), stringBuilder.ToString());
            }
        }

        /// <summary>
        /// Passes latitude then longitude to BasePoint's conversion, giving the metre coordinates
        /// used for reference-file points.
        /// </summary>
        internal static Point GetSamplePoint(ISampleModel iSampleModel) => BasePoint.ConvertLatLongToMetres(iSampleModel.GetChannelValue(VBoxChannel.Latitude), iSampleModel.GetChannelValue(VBoxChannel.Longitude));
        /// <summary>
        /// Name groups are written in the order standard, calculated, CAN, maths, with standard
        /// channels under localised names. AppendChannelValues follows the same order so columns
        /// line up.
        /// </summary>
        internal static void AppendChannelNames(StringBuilder stringBuilder, ISampleModel iSampleModel)
        {
            stringBuilder.AppendJoin(',', iSampleModel.StandardChannels.Select(c => c.Key.LocalisedString(false)));
            stringBuilder.Append(',');
            stringBuilder.AppendJoin(',', iSampleModel.CalculatedChannels.Select(c => c.Key));
            stringBuilder.Append(',');
            stringBuilder.AppendJoin(',', iSampleModel.CanChannels.Select(c => c.Key));
            stringBuilder.Append(',');
            stringBuilder.AppendJoin(',', iSampleModel.MathsChannels.Select(c => c.Key));
            stringBuilder.AppendLine();
        }

        internal static void AppendChannelValues(StringBuilder stringBuilder, ISampleModel iSampleModel)
        {
            // Each standard value carries its own trailing comma, matching the single comma
            // written after the joined standard names in the header.
            foreach (var channel in iSampleModel.StandardChannels)
            {
                if (channel.Key == VBoxChannel.Time)
                {
                    // Time is written through TimeSeconds as a VBO-style UTC string rather than as
                    // raw seconds.
                    stringBuilder.Append(new TimeSeconds(channel.Value).ToUtcVboString());
                }
                else
                {
                    stringBuilder.Append(channel.Value);
                }

                stringBuilder.Append(',');
            }

            stringBuilder.AppendJoin(',', iSampleModel.CalculatedChannels.Select(c => c.Value));
            stringBuilder.Append(',');
            stringBuilder.AppendJoin(',', iSampleModel.CanChannels.Select(c => c.Value));
            stringBuilder.Append(',');
            stringBuilder.AppendJoin(',', iSampleModel.MathsChannels.Select(c => c.Value));
            stringBuilder.AppendLine();
        }
    }
}
