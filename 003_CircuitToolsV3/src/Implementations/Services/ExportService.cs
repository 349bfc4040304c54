/*
 * Turns loaded timing sessions into three kinds of export file. A chosen reference lap is cut down
 * to time, position and speed, downsampled when needed, and saved as a reference-lap file with
 * times measured from its first sample. Lap-by-lap logged files are made by copying the session
 * file's text header and then copying and retiming the data rows between each lap's start and end.
 * Every sample of every session is also written to one CSV per session. The lap file export sends
 * a completion message when it is done, and the CSV export adds a lap-number channel to each
 * sample as it goes.
 */
using System;
using System.Collections.Generic;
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
using Melmevo.FileRoutines;
using Melmevo.LapTiming;
using Melmevo.Maths;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Services;

public class ExportService : ServiceBase, IExportService
{
    private readonly ISessionsViewModel _sessionsViewModel;
    private readonly ISessionService _sessionService;
    /// <summary>
    /// Upper limit on the sample rate of the reference lap, used by GetDownsampledReferenceSamples.
    /// </summary>
    internal const int MaxReferenceLapRateHz = 10;
    /// <summary>
    /// Added to a negative time difference so that a lap crossing UTC midnight still gets positive
    /// elapsed times.
    /// </summary>
    private const double MillisecondsPerDay = 86400000;

    public ExportService(ISessionsViewModel iSessionsViewModel, ISessionService iSessionService)
    {
        _sessionsViewModel = iSessionsViewModel;
        _sessionService = iSessionService;
    }

    /// <summary>
    /// Returns without writing anything if there is no reference lap selected, the key matches no
    /// session or lap, no start/finish split is defined, or the lap has no samples.
    /// </summary>
    public void ExportReferenceLap(string filename)
    {
        if (_sessionsViewModel.ReferenceLapViewModel == null)
            return;

        var (iSessionModel, iLapModel) = _sessionService.GetSessionModelAndLapModelMatchingKey(_sessionsViewModel.ReferenceLapViewModel.Key);
        if (iSessionModel == null || iLapModel == null)
            return;

        var sessionsModel = IServiceHelper.GetService<ISessionsModel>();
        if (sessionsModel.StartFinish == null)
            return;

        // Reference Lap file only stores time in whole milliseconds. Represent each sample time
        // as the milliseconds elapsed since the UTC time of the first sample
        var samples = GetDownsampledReferenceSamples(iLapModel);
        if (samples.Count == 0)
            return;
        // The UTC channel is in seconds, so it is scaled to milliseconds to match the per-point
        // times below.
        var startTime = ChannelValue(samples[0], VBoxChannel.UTC) * 1000;

        var refFile = new RefFile
        {
            Splits = Global.Instance.Splits.ToList(),
            IsFixedReference = false,
            LapTime = (uint)(iLapModel.Duration * 1000),
            BasePoint = ((long)(int)(BasePoint.Longitude * 100000), (long)(int)(BasePoint.Latitude * 100000), BasePoint.Ratio),
            DataPoints = samples.Select((s, i) =>
            {
                // Positions are stored as X/Y metres from the base point rather than as latitude
                // and longitude.
                var gpsPoint = BasePoint.ConvertLatLongToMetres(ChannelValue(s, VBoxChannel.Latitude), ChannelValue(s, VBoxChannel.Longitude));
                var timeMs = TimeSinceMidnightMs((ChannelValue(s, VBoxChannel.UTC) * 1000), startTime);
                return new RefFileDataPoint(gpsPoint.X, gpsPoint.Y, timeMs, (uint)i, ChannelValue(s, VBoxChannel.Speed));
            }).ToArray()
        };

        // The start/finish split goes first, ahead of the global splits, and only for the
        // StartFinish and AutoStartFinish types.
        if (sessionsModel.StartFinish.Type is SplitType.StartFinish or SplitType.AutoStartFinish)
            refFile.Splits.Insert(0, sessionsModel.StartFinish);

        // A separate finish line is appended last, and only when the start is automatic and the
        // finish has type StartFinishSeparate.
        if (sessionsModel.StartFinish.Type is SplitType.AutoStartFinish && sessionsModel.Finish?.Type == SplitType.StartFinishSeparate)
            refFile.Splits.Add(sessionsModel.Finish);
        
        // The count is set from the finished array so it always matches the number of points
        // written.
        refFile.DataPointCount = (uint)refFile.DataPoints.Length;
        RefFileParser.Save(refFile, filename);
    }
    
    // Firmware only accepts the reference lap at 10 Hz or lower.
    internal static IReadOnlyList<Sample> GetDownsampledReferenceSamples(ILapModel referenceLap)
    {
        // If the lap is empty or already at 10 Hz or slower, the converted samples are returned as
        // they are. For example, a 20 Hz lap is reduced to 10 Hz using kinematic averaging.
        var sampleList = referenceLap.SampleModels.Select(ToReferenceSample).ToList();
        if (sampleList.Count == 0 || referenceLap.SampleRate <= MaxReferenceLapRateHz)
            return sampleList;

        return Sample.DownSample(sampleList, MaxReferenceLapRateHz, AveragingType.Kinematic, samplingMode: DownsamplingMode.Dynamic).ToList();
    }

    /// <summary>
    /// Copies only the UTC, latitude, longitude and speed channels, and adds empty calculated and
    /// CAN channel sets. These four channels are the only ones that ExportReferenceLap reads.
    /// </summary>
    private static Sample ToReferenceSample(ISampleModel iSampleModel)
    {
        var channels = (standardChannels: new StandardChannels(), iSampleModel);
        AddChannel(VBoxChannel.UTC, ref channels);
        AddChannel(VBoxChannel.Latitude, ref channels);
        AddChannel(VBoxChannel.Longitude, ref channels);
        AddChannel(VBoxChannel.Speed, ref channels);
        return new Sample(channels.standardChannels, new CalculatedChannels(), new CanChannels());
    }

    /// <summary>
    /// Example: with a start of 86,399,500 ms (23:59:59.5) and a sample at 200 ms, the difference
    /// is -86,399,300. Adding a day gives 700 ms.
    /// </summary>
    internal static uint TimeSinceMidnightMs(double utcMilliseconds, double startMilliseconds)
    {
        var timeMilliseconds = utcMilliseconds - startMilliseconds;
        if (timeMilliseconds < 0) timeMilliseconds += MillisecondsPerDay;
        return (uint)timeMilliseconds;
    }

    /// <summary>
    /// A channel that is missing reads as 0, so a sample without it still produces a point instead
    /// of throwing.
    /// </summary>
    private static double ChannelValue(Sample sample, VBoxChannel channel) => sample.StandardChannels.Channels.Find(c => c.StandardChannel == channel)?.Value ?? 0;

    public void ExportLapVbos(ILapExportSettings iLapExportSettings)
    {
        // export lap by taking copy of vbo and removing samples outside time.
        // Keep avi indexes as these will still be correct and read from the start of the maintained file
        var lines = File.ReadAllLines(iLapExportSettings.SessionFilename).ToList();
        var headerIndex = lines.FindIndex(s => string.Equals("[header]", s, StringComparison.InvariantCultureIgnoreCase));
        var avifileindex = lines.FindIndex(headerIndex, s => string.Equals("avifileindex", s, StringComparison.InvariantCultureIgnoreCase)) - headerIndex - 1;
        var avisynctime = lines.FindIndex(avifileindex, s => string.Equals("avisynctime", s, StringComparison.InvariantCultureIgnoreCase)) - headerIndex - 1;
        // The line after "[avi]" holds the video file name prefix, which is rewritten for each lap
        // before the header is copied.
        var aviIndex = lines.FindIndex(avisynctime, s => string.Equals("[avi]", s, StringComparison.InvariantCultureIgnoreCase));
        var dataIndex = lines.FindIndex(s => string.Equals("[data]", s, StringComparison.InvariantCultureIgnoreCase));
        var stringBuilder = new StringBuilder();

        foreach (var lap in iLapExportSettings.LapInfo)
        {
            // ignore laps that have not been split
            if (double.IsNaN(lap.StartKeyTime) || double.IsNaN(lap.EndKeyTime))
                continue;
            
            stringBuilder.Clear();
            // set up file name and make copy of the CircuitTools modified header
            var filename = Path.GetFileNameWithoutExtension(iLapExportSettings.SessionFilename) + "-" + lap.Name;
            // This changes the shared line list, so every lap overwrites the previous lap's prefix
            // before copying it.
            lines[aviIndex + 1] = filename + "_";
            // Copies everything up to and including the "[data]" line unchanged, apart from the
            // video prefix.
            for (var i = 0; i <= dataIndex; i++) stringBuilder.AppendLine(lines[i]);

            // find the entry in the vbo corresponding to the start time.
            var startTime = lap.StartKeyTime * 1000;
            var endTime = lap.EndKeyTime * 1000;
            var counter = dataIndex + 1; 
            var found = false;
            var startOffset = 0.0;
            var line = Array.Empty<string>(); 
            // Looks for the row whose sync time matches the lap start within tolerance and whose
            // video index is the lap's start file. The last line of the file is not checked in
            // this search.
            while (!found && counter < lines.Count - 1)
            {
                line = lines[counter].Split(' ');
                var vboTime = double.Parse(line[avisynctime], CultureInfo.InvariantCulture);
                var aviref = int.Parse(line[avifileindex]);
                if (Maths.Compare(vboTime, startTime, 1e-11) == ValueIs.Equal && aviref == lap.StartAviIndex)
                {
                    found = true;
                    // With the match tolerance this is only the small leftover difference, and it
                    // is kept so the retimed rows stay aligned with the original start.
                    startOffset = vboTime - startTime;
                }
                else
                    counter++;
            }

            // copy rest of data valid for the lap
            if (found)
            {
                var sampleNumber = 0;
                // Example: a SampleInterval of 0.1 s gives 100 ms per row, so the fourth copied
                // row (sampleNumber 3) gets sync time "000000300" plus the offset.
                var timeBetweenSamples = iLapExportSettings.SampleInterval * 1000;
                // loop until we either reach the end or the endtime in the specific VBO file
                while (counter < lines.Count)
                {
                    var vboTime = double.Parse(line[avisynctime], CultureInfo.InvariantCulture);
                    var aviref = int.Parse(line[avifileindex]);
                    // The end condition needs both the end video file and a time at or past the
                    // end. A matching time in an earlier video file does not stop the copy.
                    if (aviref == lap.EndAviIndex && vboTime >= endTime)
                        break;
                    var syncTime = (timeBetweenSamples * sampleNumber++ + startOffset).ToString("000000000");
                    line[avisynctime] = syncTime;
                    // Every copied row is pointed at the first video file index, alongside the
                    // renamed video prefix.
                    line[avifileindex] = "0001"; 
                    stringBuilder.AppendLine(string.Join(' ', line));
                    counter++;
                    // Stops here so that the line after the last row is never read.
                    if (counter == lines.Count)
                        break;
                    line = lines[counter].Split(' ');
                }

                stringBuilder.AppendLine();
                
                // The output goes to the destination folder if one is set, otherwise next to the
                // session file. It is named "<session>-<lap>" and keeps the session file's
                // extension.
                var exportedFile = Path.Combine(iLapExportSettings.DestinationFolder ?? Path.GetDirectoryName(iLapExportSettings.SessionFilename) ?? string.Empty, filename + Path.GetExtension(iLapExportSettings.SessionFilename));

                // A denied write is logged and only that lap is skipped. Other I/O exceptions are
                // not caught here.
                try
                {
                    if (File.Exists(exportedFile))
                        File.Delete(exportedFile);
                    File.WriteAllText(exportedFile, stringBuilder.ToString());
                }
                catch (UnauthorizedAccessException e)
                {
                    RLLogger.GetLogger().LogException(e, false);
                }
            }
        }
        
        // Send complete message to UI so exporting and resetting UI can take place
        IServiceHelper.Send(ProgressStatusMessage.Create(string.Empty, 0, 0));
    }

    public void ExportAllLapsAndChannels()
    {
        // Files are numbered by session position, two digits from 01, and each is written to the
        // directory of that session's key.
        var iSessionsModel = IServiceHelper.GetService<ISessionsModel>();

        var csvContent = new StringBuilder();
        for(int i = 0; i < iSessionsModel.SessionModels.Count; i++)
        {
            var session = iSessionsModel.SessionModels[i];
            csvContent.Clear();
            for (var j = 0; j < session.LapModels.Count; j++)
            {
                var lap = session.LapModels[j];
                for (var k = 0; k < lap.SampleModels.Count; k++)
                {
                    var sample = lap.SampleModels[k];
                    // add lap number channel to file
                    sample.SetCalculatedChannel(lap.Session, "LapNumber", (j+1));
                    // The header is taken only from the first sample of the first lap, so all
                    // later rows are assumed to have the same channels in the same order.
                    if (j == 0 && k == 0)
                        AddCSVChannelHeader(csvContent, sample);
                    AddCSVChannelEntry(csvContent, sample);
                }
            }
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(session.Key) ?? string.Empty, $"session-export-{i + 1:00}.csv"), csvContent.ToString());
        }
    }
        
    private static void AddChannel(VBoxChannel channel, ref (StandardChannels standardChannels, ISampleModel iSampleModel) a) => a.standardChannels.Channels.Add(new MelmevoChannel(channel.ToString(), a.iSampleModel.GetChannelValue(channel), channel));

    /// <summary>
    /// A comma is appended after each of the first three groups even when a group is empty. This
    /// keeps the column positions in step with AddCSVChannelEntry.
    /// </summary>
    internal static void AddCSVChannelHeader(StringBuilder stringBuilder, ISampleModel iSampleModel)
    {
        // standard channel header
        stringBuilder.AppendJoin(',', iSampleModel.StandardChannels.Select(c => c.Key.LocalisedString()));
        stringBuilder.Append(',');
        // calculated channels header
        stringBuilder.AppendJoin(',', iSampleModel.CalculatedChannels.Select(c => c.Key));
        stringBuilder.Append(',');
        // can channels header
        stringBuilder.AppendJoin(',', iSampleModel.CanChannels.Select(c => c.Key));
        stringBuilder.Append(',');
        // circuit maths channels header
        stringBuilder.AppendJoin(',', iSampleModel.MathsChannels.Select(c => c.Key));
        stringBuilder.AppendLine();
    }

    internal static void AddCSVChannelEntry(StringBuilder stringBuilder, ISampleModel iSampleModel)
    {
        // standard channels
        foreach (var channel in iSampleModel.StandardChannels)
        {
            // UTC is written in the VBO time text format. All other standard values are appended
            // as they are.
            if (channel.Key is VBoxChannel.UTC)
                stringBuilder.Append(new TimeSeconds(channel.Value).ToUtcVboString());
            else
                stringBuilder.Append(channel.Value);
            stringBuilder.Append(',');
        }
        // calculated channels
        stringBuilder.AppendJoin(',', iSampleModel.CalculatedChannels.Select(c => c.Value));
        stringBuilder.Append(',');
        // can channels
        stringBuilder.AppendJoin(',', iSampleModel.CanChannels.Select(c => c.Value));
        stringBuilder.Append(',');
        // circuit maths channels
        stringBuilder.AppendJoin(',', iSampleModel.MathsChannels.Select(c => c.Value));
        stringBuilder.AppendLine();
    }
}
