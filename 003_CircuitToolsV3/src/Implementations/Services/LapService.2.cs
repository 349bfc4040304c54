using System.Diagnostics;
using System.Linq;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.DataTypes;
using Melmevo.FileRoutines;
using Melmevo.FileRoutines.MelmevoDataFile;
using Melmevo.LapTiming;
using Melmevo.Utilities;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Implementations.Services;

using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

#pragma warning disable SA1204
/// <summary>
/// An implementation of the <see cref="ILapService"/> interface.
/// This class provides functionality for creating laps and calculating sector times within loaded sessions.
/// </summary>
public class LapService : ServiceBase, ILapService
{
    private ISessionsModel sessionsModel;
    private IGeneralSettingsModel generalSettingsModel;
    private readonly string elapsedTimeChannel;
    private readonly string distanceChannel;
    private readonly string sectorNumberChannel;
    private readonly string sampleNumberChannel;
    private static readonly HashSet<VBoxChannel> UnwantedStandardChannels = new()
    {
        VBoxChannel.IsFormedFrom,
        VBoxChannel.IsFormedFromOneInSpeedSequence,
        VBoxChannel.IsFormedFromSameInSpeedSequence,
        VBoxChannel.IsFormedFromTheSameInSequence,
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="LapService"/> class.
    /// </summary>
    /// <param name="iSessionsModel">The session models.</param>
    /// <param name="iGeneralSettingsModel">The general settings.</param>
    public LapService(ISessionsModel iSessionsModel, IGeneralSettingsModel iGeneralSettingsModel)
    {
        this.sessionsModel = iSessionsModel;
        this.generalSettingsModel = iGeneralSettingsModel;
        this.elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
        this.distanceChannel = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;
        this.sectorNumberChannel = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;
        this.sampleNumberChannel = LocalizationService.Instance["ChannelName_SampleNumber"] ?? string.Empty;
    }

    /// <summary>
    /// Seconds in a day.
    /// </summary>
    private const double SecondsInDay = 60 * 60 * 24;

    #region ILapService Implementation

    /// <summary>
    /// Creates the lap models for the specified session.
    /// </summary>
    /// <param name="iSessionModel">The session for which to create the lap models.</param>
    /// <param name="parsedData">The parsed data containing the lap and GPS data.</param>
    /// <param name="wholeSessionCreated">True if there were no laps detected and whole session lap created, else false.</param>
    /// <param name="noValidGpsData">True if all GPS channels have a value of 0, false otherwise.</param>
    /// <param name="suppressFailureNotification">True to not send failure messages.</param>
    public void CreateLaps(ISessionModel iSessionModel, ParsedData parsedData, out bool wholeSessionCreated, out bool noValidGpsData, bool suppressFailureNotification = false)
    {
        var sw = Stopwatch.StartNew();
        wholeSessionCreated = false;
        noValidGpsData = false;
        bool noValidLaps = false;

        // Handle force laps mode separately
        if (this.generalSettingsModel.SectorGenerationMode == SectorGenerationMode.UserDefined && iSessionModel.CustomLapData is not null)
        {
            iSessionModel.LapModels.Clear();
            this.CreateLaps(iSessionModel, parsedData, iSessionModel.CustomLapData, out _);
            sw.Stop();
            return;
        }

        if (iSessionModel.CustomLapData is not null)
        {
            iSessionModel.LapModels.Clear();
            this.CreateLaps(iSessionModel, parsedData, iSessionModel.CustomLapData, out noValidLaps);
        }

        bool hasNoLaps = iSessionModel.LapModels.Any() && !iSessionModel.LapModels.Any(l => l.SampleModels.Any());
        bool noCircuitLoaded = !this.sessionsModel.CircuitModels.Any();
        bool noElapsedTimeChannel = !iSessionModel.LapModels.Any();

        if (noCircuitLoaded || noElapsedTimeChannel || hasNoLaps)
        {
            if (!suppressFailureNotification && (noValidLaps || hasNoLaps))
            {
                IServiceHelper.Send(FailureTypeChangedMessage.Create(FailureType.NoLapsDetected));
            }

            this.CreateWholeSessionLapModel(iSessionModel, parsedData, out noValidGpsData);
            wholeSessionCreated = true;
            if (!suppressFailureNotification && noValidGpsData)
            {
                IServiceHelper.Send(FailureTypeChangedMessage.Create(FailureType.NoValidGpsData));
            }
        }

        sw.Stop();
    }

    private void CreateLaps(ISessionModel iSessionModel, ParsedData parsedData, LapData lapData, out bool noLapsDetected)
    {
        var sw = Stopwatch.StartNew();
        long subLoopMilliseconds = 0;
        int dataCount = 0;
        iSessionModel.CustomLapData = lapData;
        var showShortLaps = this.generalSettingsModel.ShowShortLaps || lapData.LapCount < 3;
        var showIncompleteLaps = this.generalSettingsModel.ShowIncompleteLaps;

        if (this.sessionsModel.CircuitModels.FirstOrDefault(c => c.IsSelected) == null && this.sessionsModel.CircuitModels.Count > 0)
        {
            noLapsDetected = true;
            return;
        }

        // Use the median distance if available, otherwise -1 (which disables the distance filter below)
        // This prevents massively short or long lap segments from being included
        double lapReferenceDistance = lapData.Distance.Count > 0 ? lapData.Distance.Median() : -1;

        // The "clamp" distances filter based on the median measured distances
        Range<double> lapDistanceRange;
        if (lapReferenceDistance > 0 && this.sessionsModel.Finish == null)
        {
            // Divide and multiply by 1.15 creates a 30% areas
            lapDistanceRange = new Range<double>((lapReferenceDistance / 1.15), (lapReferenceDistance * 1.15));
        }
        else
        {
            lapDistanceRange = new Range<double>(0d, double.PositiveInfinity);
        }

        noLapsDetected = lapData.LapCount == 0;

        int lapNumber = 1;
        int skippedLaps = 1;

        // Create a list of parsed data samples. Each sample in that list contains: standard, calculated and CAN channels (as a dictionary)
        List<SampleAsDictionary> parsedDataSamples = parsedData.SamplesAsDictionary.ToList();

        for (int lapIndex = 0; lapIndex < lapData.StartIndex.Count; lapIndex++)
        {
            if (!showShortLaps && lapIndex < lapData.Distance.Count && !lapDistanceRange.Contains(lapData.Distance[lapIndex]))
            {
                // Ignore odd distance segments
                skippedLaps--;
                continue;
            }

            int valuesIndex1 = lapData.StartIndex[lapIndex] - 2;
            if (valuesIndex1 < 0)
            {
                valuesIndex1 = 0;
            }

            // These are all touching laps without any loss of data
            int valuesIndex2 = lapIndex >= lapData.EndIndex.Count ? parsedDataSamples.Count - 1 : lapData.EndIndex[lapIndex] + 3;

            // Check if the last lap index is greater than or equal to the count of the EndIndex list
            // This indicates that the current lap is an unfinished lap.
            bool isUnfinishedLap = lapIndex >= lapData.EndIndex.Count;

            // Only proceed with creating the lap model if it's not an unfinished lap or if showIncompleteLaps is true
            // This ensures unfinished laps are only added when explicitly allowed.
            if (!isUnfinishedLap || showIncompleteLaps)
            {
                ILapModel iLapModel = IServiceHelper.GetService<ILapModel>();
                iLapModel.Session = iSessionModel;
                iLapModel.IsUnfinishedLap = isUnfinishedLap;

                double elapsedDuration = lapIndex < lapData.Time.Count
                    ? lapData.Time[lapIndex]
                    : parsedDataSamples[valuesIndex2].CalculatedChannels.GetValueOrDefault(this.elapsedTimeChannel, 0) - parsedDataSamples[valuesIndex1].CalculatedChannels.GetValueOrDefault(this.elapsedTimeChannel, 0);

                // Does the lap time go past midnight where 86400 seconds would be one day -> subtract 0 or multiple of one day
                while (elapsedDuration < 0)
                {
                    elapsedDuration += SecondsInDay;
                }

                iLapModel.Duration = elapsedDuration;

                iLapModel.Distance = lapIndex < lapData.Distance.Count
                    ? lapData.Distance[lapIndex]
                    : parsedDataSamples[valuesIndex2].CalculatedChannels.GetValueOrDefault(this.distanceChannel, 0)
                      - parsedDataSamples[valuesIndex1].CalculatedChannels.GetValueOrDefault(this.distanceChannel, 0);

                // For the first unfinished lap, which is on the in-lap (lap in which car enters the pit),
                // ensure StartElapsed is set as expected and EndElapsed is set to the last sample
                if (isUnfinishedLap || lapNumber - skippedLaps >= lapData.LapCount)
                {
                    iLapModel.StartElapsed = parsedDataSamples[lapData.StartIndex[lapNumber - skippedLaps]].CalculatedChannels.GetValueOrDefault(this.elapsedTimeChannel, 0);
                    iLapModel.EndElapsed = parsedDataSamples[^1].CalculatedChannels.GetValueOrDefault(this.elapsedTimeChannel, 0);
                }
                else
                {
                    iLapModel.StartElapsed = lapData.StartElapsed[lapNumber - skippedLaps];
                    iLapModel.EndElapsed = lapData.EndElapsed[lapNumber - skippedLaps];
                }

                ISampleModel? iPreviousSampleModel = null;
                var range = new Range(valuesIndex1, valuesIndex2);
                var subLoop = Stopwatch.StartNew();

                int localSampleCount = 0;
                foreach (var sampleOriginalIndex in parsedDataSamples.Select((a, i) => (a, i)).Take(range))
                {
                    SampleAsDictionary parsedDataSample = sampleOriginalIndex.a;
                    int originalIndex = sampleOriginalIndex.i;

                    // Create a new lap sample model.
                    ISampleModel iSampleModel = IServiceHelper.GetService<ISampleModel>();

                    // Load all the standard channels, except of 'Is formed from' ones.
                    foreach (KeyValuePair<VBoxChannel, double> vBoxChannel in parsedDataSample.StandardChannels.Where(c => !UnwantedStandardChannels.Contains(c.Key)))
                    {
                        iSampleModel.StandardChannels[vBoxChannel.Key] = vBoxChannel.Value;
                    }

                    //  Manually loading these channels, because we don't want to load all the calculated channels.
                    if (parsedDataSample.CalculatedChannels.TryGetValue(this.elapsedTimeChannel, out var elapsedTime))
                    {
                        iSampleModel.CalculatedChannels[this.elapsedTimeChannel] = elapsedTime;
                    }

                    if (parsedDataSample.CalculatedChannels.TryGetValue(this.distanceChannel, out var distance))
                    {
                        iSampleModel.CalculatedChannels[this.distanceChannel] = distance;
                    }

                    iSampleModel.SourceCalculatedChannels = parsedDataSample.CalculatedChannels;

                    // Set the sample number.
                    iSampleModel.SetCalculatedChannel(iLapModel.Session, this.sampleNumberChannel, originalIndex);

                    // Load the CAN channels.
                    iSampleModel.SourceCanChannels = parsedDataSample.CanChannels;

                    iLapModel.AlignmentSampleModels.Add(iSampleModel);

                    localSampleCount++;
                }
                subLoop.Stop();
                subLoopMilliseconds += subLoop.ElapsedMilliseconds;
                dataCount += localSampleCount;

                // Set units for all laps
                iLapModel.Session.SetChannelUnits(VBoxChannel.Speed, "km/h");
                iLapModel.Session.SetChannelUnits(VBoxChannel.Heading, "°");
                iLapModel.Session.SetChannelUnits(VBoxChannel.Height, "m");
                iLapModel.Session.SetChannelUnits(VBoxChannel.VerticalVelocity, "km/h");

                // Samples without satellites take the position of the last sample with satellites
                foreach (ISampleModel sample in iLapModel.AlignmentSampleModels)
                {
                    if (Maths.Compare(sample.GetChannelValue(VBoxChannel.Satellites), 0.0d, 1e-11) == ValueIs.Equal)
                    {
                        if (iPreviousSampleModel != null)
                        {
                            sample.SetStandardChannel(iLapModel.Session, VBoxChannel.LatitudeMinutes, iPreviousSampleModel.GetChannelValue(VBoxChannel.LatitudeMinutes));
                            sample.SetStandardChannel(iLapModel.Session, VBoxChannel.LongitudeMinutes, iPreviousSampleModel.GetChannelValue(VBoxChannel.LongitudeMinutes));
                        }
                    }
                    else
                    {
                        iPreviousSampleModel = sample;
                    }
                }

                // Set the video files of the lap
                SetVideoFilenames(ref iLapModel, parsedData);

                // Add a dummy video because there always needs to be a first video file #3702 #4050
                iLapModel.VideoFilenames.Insert(0, string.Empty);

                iLapModel.UpdateSampleModels();
                iLapModel.Key = $"{iSessionModel.Key}|Lap{lapNumber}";
                iLapModel.LapNumber = lapNumber;
                iLapModel.SampleRate = iSessionModel.SampleRate;
                iLapModel.SampleInterval = iSessionModel.SampleInterval;

                iSessionModel.LapModels.Add(iLapModel);
                lapNumber++;
            }
        }

        sw.Stop();
    }

    private static void SetVideoFilenames(ref ILapModel iLapModel, ParsedData parsedData)
    {
        string videoMissing = ChannelNameResolver.PlaceholderVideoPath;

        // Without any video files the placeholder video is used
        if (parsedData.Data.AviFiles == null)
        {
            iLapModel.VideoFilenames = new List<string> { videoMissing };
            return;
        }

        // Convert the list of file names to a list of full paths
        AviData maxAviFiles = parsedData.Data.AviFiles.FileIndex.Max();
        List<string>? videoFiles = parsedData.Data.AviFiles?.Files.Select(f =>
        {
            string filePath = Path.Combine(parsedData.Details.TheFile.DirectoryName ?? string.Empty, f);
            return !File.Exists(filePath) ? videoMissing : filePath;
        }).ToList();

        // If the parsed data is missing any of the files we substitute those with the default video
        if (videoFiles != null && (int)maxAviFiles - videoFiles.Count > 0)
        {
            videoFiles.AddRange([.. Enumerable.Repeat(videoMissing, (int)maxAviFiles - videoFiles.Count)]);
        }

        iLapModel.VideoFilenames = videoFiles ?? new List<string> { videoMissing };
    }


    /// <summary>
    /// This method contstructs a merged sectors lap, either across all loaded sessions or including a specified start sector.
    /// </summary>
    /// <param name="sourceSessionIndex">Optional property to specify a session index to use as the source lap.</param>
    /// <param name="customSessionsAndLaps">Optional property to specify the session and lap to take each sector from.</param>
    /// <returns>The merged lap and the session and lap used for each sector.</returns>
    public (ILapModel? iLapModel, List<(int, int)> customSessionsAndLaps) CreateIdealLap(int? sourceSessionIndex = null, List<(int sessionModelIndex, int lapModelIndex)>? customSessionsAndLaps = null)
    {
        if (!this.sessionsModel.SessionModels[sourceSessionIndex ?? 0].LapModels.Any())
        {
            return (null, Enumerable.Repeat((0, 0), 1).ToList());
        }

        int nbSectors = this.sessionsModel.SessionModels[sourceSessionIndex ?? 0].LapModels.Max(s => s.SectorTimesSectorToSector.Count);
        var tempSectorTimesSectorToSector = new List<double>(Enumerable.Repeat(double.MaxValue, nbSectors));
        var pointerSessionIndex = new int[nbSectors];
        var pointerLapIndex = new int[nbSectors];

        var finalSessionIndex = sourceSessionIndex ?? this.sessionsModel.SessionModels.Count - 1;

        // Find the fastest lap for every sector
        for (int i = 0; i < nbSectors; i++)
        {
            for (int j = sourceSessionIndex ?? 0; j <= finalSessionIndex; j++)
            {
                for (int k = 0; k < this.sessionsModel.SessionModels[j].LapModels.Count; k++)
                {
                    ILapModel lap = this.sessionsModel.SessionModels[j].LapModels[k];
                    if (lap.SectorTimesSectorToSector.Count - 1 < i)
                    {
                        continue;
                    }

                    if (lap.SectorTimesSectorToSector[i] >= tempSectorTimesSectorToSector[i])
                    {
                        continue;
                    }

                    tempSectorTimesSectorToSector[i] = lap.SectorTimesSectorToSector[i];
                    pointerSessionIndex[i] = j;
                    pointerLapIndex[i] = k;
                }
            }
        }

        ILapModel iLapModel = IServiceHelper.GetService<ILapModel>();
        iLapModel.Key = this.sessionsModel.SessionModels[sourceSessionIndex ?? 0].Key + (sourceSessionIndex != null ? "|Ideal" : "|Multi");
        iLapModel.Session = this.sessionsModel.SessionModels[sourceSessionIndex ?? 0];

        var customSessionsAndLapsList = customSessionsAndLaps ?? new List<(int sessionModelIndex, int lapModelIndex)>();
        if (customSessionsAndLapsList.Count == 0)
        {
            for (int i = 0; i < nbSectors; i++)
            {
                customSessionsAndLapsList.Add((pointerSessionIndex[i], pointerLapIndex[i]));
            }
        }

        iLapModel.SectorIndices = new int[customSessionsAndLapsList.Count];
        var ranges = new List<(int, int)>();
        for (int sectorIndex = 0; sectorIndex < nbSectors; sectorIndex++)
        {
            int sessionLap = sectorIndex < customSessionsAndLapsList.Count ? customSessionsAndLapsList[sectorIndex].sessionModelIndex : pointerSessionIndex[sectorIndex];
            int lap = sectorIndex < customSessionsAndLapsList.Count ? customSessionsAndLapsList[sectorIndex].lapModelIndex : pointerLapIndex[sectorIndex];
            List<ISampleModel> sectorSamples = this.sessionsModel.SessionModels[sessionLap].LapModels[lap].SampleModels.Where(s => (int)s.GetChannelValue(this.sectorNumberChannel) == sectorIndex + 1).ToList();
            if (sectorSamples.Count != 0)
            {
                int sampleStart = (int)sectorSamples[0].GetChannelValue(this.sampleNumberChannel);
                int sampleFinish = (int)sectorSamples[sectorSamples.Count - 1].GetChannelValue(this.sampleNumberChannel);
                sampleStart -= sectorIndex == 0 ? 2 : 0; // Edge case for first sample,
                sampleFinish += sectorIndex == nbSectors - 1 ? 2 : 0; // last sample
                ranges.Add((sampleStart, sampleFinish));
            }
        }

        double elapsedTime = double.NaN;
        double distance = double.NaN;
        double accumulatedTime = double.NaN;
        bool isFirstSample = true;

        for (int sectorIndex = 0; sectorIndex < customSessionsAndLapsList.Count && sectorIndex < ranges.Count; sectorIndex++)
        {
            int sessionIndex = customSessionsAndLapsList[sectorIndex].sessionModelIndex;
            int lapIndex = customSessionsAndLapsList[sectorIndex].lapModelIndex;
            var originalLap = this.sessionsModel.SessionModels[sessionIndex].LapModels[lapIndex];
            var sampleSector = originalLap.AlignmentSampleModels
                .Where(s => (int)s.GetChannelValue(this.sampleNumberChannel) >= ranges[sectorIndex].Item1 - 1 &&
                            (int)s.GetChannelValue(this.sampleNumberChannel) <= ranges[sectorIndex].Item2)
                .ToList().Copy();
            IVideoFileInfo? videoFile = this.sessionsModel.SessionModels[sessionIndex].VideoFileInfo.FirstOrDefault(v => v.IsEmpty == false);
            double timeIncrement = 1 / ((videoFile == null || videoFile.FramesPerSecond == 0) ? 30 : videoFile.FramesPerSecond);

            // Calculate distance increments
            List<double> distanceIncrementsValues = new List<double>();
            List<double> calculatedDistances = sampleSector.GetChannelValues(this.distanceChannel).ToList();
            for (int i = 1; i < sampleSector.Count; i++)
            {
                double navDistance = calculatedDistances[i] - calculatedDistances[i - 1];
                distanceIncrementsValues.Add(navDistance);
            }

            // Remove the first sample to avoid repetition
            if (sampleSector.Count > 0)
            {
                sampleSector.RemoveAt(0);
            }

            // Assign new values to the sectors
            for (int i = 0; i < sampleSector.Count; i++)
            {
                if (isFirstSample)
                {
                    distance = 0.0d;
                    accumulatedTime = 0.0d;
                    elapsedTime = 0.0d;
                    sampleSector[i].SetStandardChannel(originalLap.Session, VBoxChannel.TimeSeconds, 0.0d);
                    sampleSector[i].SetStandardChannel(originalLap.Session, VBoxChannel.TimeMilliseconds, 0.0d);
                    sampleSector[i].SetStandardChannel(originalLap.Session, VBoxChannel.TimeMicroseconds, 0.0d);
                    sampleSector[i].SetCalculatedChannel(originalLap.Session, this.distanceChannel, distanceIncrementsValues[i]);
                    sampleSector[i].SetCalculatedChannel(originalLap.Session, this.elapsedTimeChannel, 0.0d);
                    isFirstSample = false;
                }
                else
                {
                    elapsedTime = Math.Round(
                        elapsedTime + this.sessionsModel.SessionModels[customSessionsAndLapsList[sectorIndex].sessionModelIndex].SampleInterval,
                        3,
                        MidpointRounding.AwayFromZero);
                }

                sampleSector[i].SetStandardChannel(originalLap.Session, VBoxChannel.TimeSeconds, elapsedTime);
                sampleSector[i].SetStandardChannel(originalLap.Session, VBoxChannel.TimeMicroseconds, 0.0d);

                distance += distanceIncrementsValues[i];
                sampleSector[i].SetCalculatedChannel(originalLap.Session, this.distanceChannel, distance);
                accumulatedTime = sectorIndex == 0 && i < 3 ? 0.0d : Math.Round(
                    accumulatedTime + this.sessionsModel.SessionModels[customSessionsAndLapsList[sectorIndex].sessionModelIndex].SampleInterval,
                    3,
                    MidpointRounding.AwayFromZero);
                sampleSector[i].SetCalculatedChannel(originalLap.Session, this.elapsedTimeChannel, accumulatedTime);
                double time = sectorIndex == 0 && i < 3 ? timeIncrement * 2.0d : accumulatedTime;
                const double MillisecondsInSecond = 1000;
                sampleSector[i].SetStandardChannel(originalLap.Session, VBoxChannel.TimeMilliseconds, time * MillisecondsInSecond);
            }

            if (sampleSector.Count < 1)
            {
                break;
            }

            // Don't add the first sample if it's repeated
            List<ISampleModel> samples = sectorIndex != 0 && (int)sampleSector[0].GetChannelValue(this.sampleNumberChannel) == (int)iLapModel.AlignmentSampleModels[0].GetChannelValue(this.sampleNumberChannel) ? sampleSector.Skip(1).ToList() : sampleSector;
            iLapModel.AlignmentSampleModels.AddRange(samples);
            iLapModel.UpdateSampleModels();
            iLapModel.SectorIndices[sectorIndex] = iLapModel.SampleModels.Count - 1;
            iLapModel.SectorTimesSectorToSector = tempSectorTimesSectorToSector.Select((best, k) =>
            {
                if (k >= customSessionsAndLapsList.Count)
                {
                    return best;
                }

                var selectedTimes = this.sessionsModel.SessionModels[customSessionsAndLapsList[k].sessionModelIndex].LapModels[customSessionsAndLapsList[k].lapModelIndex].SectorTimesSectorToSector;
                return k < selectedTimes.Count ? selectedTimes[k] : best;
            }).ToList();
            iLapModel.SectorTimesStartToSector = Enumerable.Repeat(0.0d, iLapModel.SectorTimesSectorToSector.Count).ToList();
            for (int i = 1; i < iLapModel.SectorTimesSectorToSector.Count; i++)
            {
                if (i == 1)
                {
                    iLapModel.SectorTimesStartToSector[0] = iLapModel.SectorTimesSectorToSector[0];
                }

                iLapModel.SectorTimesStartToSector[i] = iLapModel.SectorTimesStartToSector[i - 1] + iLapModel.SectorTimesSectorToSector[i];
            }

            if (iLapModel.Key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!this.sessionsModel.AviStartTimes.Any())
                {
                    this.sessionsModel.AviStartTimes.Add(0.0d);
                }
                else
                {
                    this.sessionsModel.AviStartTimes[0] = 0.0d;
                }
            }
            else
            {
                if (!this.sessionsModel.SessionModels[customSessionsAndLapsList[sectorIndex].sessionModelIndex].AviStartTimes.Any())
                {
                    this.sessionsModel.SessionModels[customSessionsAndLapsList[sectorIndex].sessionModelIndex].AviStartTimes.Add(0.0d);
                }
                else
                {
                    this.sessionsModel.SessionModels[customSessionsAndLapsList[sectorIndex].sessionModelIndex].AviStartTimes[0] = 0.0d;
                }
            }
        }

        // Placeholder could happen for two reasons:
        // 1. The ideal lap filter is applied to a single session. Ideal lap is built using all existing laps including laps from outside of the filter
        // 2. The currently selected lap doesn't have a video
        string videoPlaceholder = ChannelNameResolver.IdealPlaceholderPath;
        iLapModel.VideoFilenames = Enumerable.Repeat(videoPlaceholder, 1).ToList();

        iLapModel.SampleInterval = this.sessionsModel.SessionModels[sourceSessionIndex ?? 0].SampleInterval;
        iLapModel.SampleRate = this.sessionsModel.SessionModels[sourceSessionIndex ?? 0].SampleRate;
        iLapModel.Session = this.sessionsModel.SessionModels[sourceSessionIndex ?? 0];
        iLapModel.Recalculate();
        iLapModel.MaximumVelocity = iLapModel.SampleModels.Max(s => s.GetChannelValue(VBoxChannel.Speed));
        return (iLapModel, customSessionsAndLapsList);
    }

    public void CalculateSectorTimes(ILapModel iLapModel, List<SplitPoint> splitPoints)
    {
        if (iLapModel.SampleModels.Count == 0)
        {
            return;
        }

        Global.Instance.Splits = new ObservableCollection<SplitPoint>(splitPoints);
        Global.Instance.GateWidthMetres = (DistanceMetres)this.generalSettingsModel.GateWidthMetres;
        LapTiming.CalculateVirtualGateInformation();

        var previousSpeed = new SpeedKilometresPerHour(0.8);
        var maximumLapDuration = new TimeSeconds(5);

        double accumulatedTime = iLapModel.SampleModels[0].GetChannelValue(VBoxChannel.TimeSeconds); // This is the first sample of the lap
        iLapModel.SectorTimesSectorToSector.Clear();    // Set to zero so the detections begin from the first line
        iLapModel.SectorTimesStartToSector.Clear();   // Set to zero so the detections begin from the first line
        int lastSplitIndex = -1;

        for (var sampleIndex = 1; sampleIndex < iLapModel.SampleModels.Count; sampleIndex++)
        {
            // Determine the time, latitude and longitude values
            var latitudeNowAndThen = this.GetNowAndThen(iLapModel, sampleIndex, VBoxChannel.LatitudeMinutes);
            var longitudeNowAndThen = this.GetNowAndThen(iLapModel, sampleIndex, VBoxChannel.LongitudeMinutes);
            var speed = new SpeedKilometresPerHour(iLapModel.SampleModels[sampleIndex].GetChannelValue(VBoxChannel.Speed));
            iLapModel.MaximumVelocity = Math.Max(iLapModel.MaximumVelocity, (double)speed);
            var timeNowAndThen = this.GetNowAndThen(iLapModel, sampleIndex, VBoxChannel.TimeSeconds);
            var distanceNowAndThen = this.GetNowAndThen(iLapModel, sampleIndex, this.distanceChannel);

            DataNowAndThen[] unkDataNowAndThen = [timeNowAndThen, distanceNowAndThen];
            var split = LapTiming.VirtualGate(
                previousSpeed,
                maximumLapDuration,
                (TimeSeconds)timeNowAndThen.Now,
                speed,
                latitudeNowAndThen,
                longitudeNowAndThen,
                unkDataNowAndThen)?.FirstOrDefault();

            if (split is not null)
            {
                // The split point the LapTiming Service crossed, note that the start/finish line is crossed twice (&5.0s elapsed time)
                int splitIndex = this.GetIndexFromSplits(split, splitPoints);

                if (lastSplitIndex < splitIndex)
                {
                    lastSplitIndex = splitIndex;

                    accumulatedTime = SaveSectorTime(iLapModel, splitIndex, split, accumulatedTime, sampleIndex);
                }
            }
        }

        // Measure the final sector & lap
        if (!iLapModel.IsUnfinishedLap)
        {
            // Create an extra time for the last sample model
            iLapModel.SectorTimesStartToSector.Add(iLapModel.Duration);

            double sectorTime = iLapModel.Duration - ((iLapModel.SectorTimesStartToSector.Count == 1)
                ? 0.0d
                : iLapModel.SectorTimesStartToSector[^2]);

            // Does the lap time go past midnight where 86400 seconds would be one day -> subtract 0 or multiple of one day
            while (sectorTime < 0)
            {
                sectorTime += SecondsInDay;
            }

            // Create an extra time for the last sample model
            iLapModel.SectorTimesSectorToSector.Add(sectorTime);
        }

        SetSectorNumbers(iLapModel);
    }

    private static void SetSectorNumbers(ILapModel iLapModel)
    {
        // Populate 'Sector number' channel with continuous sector numbers
        var sectorNumberChannel = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;
        for (int sectorIndex = 0; sectorIndex < iLapModel.SectorIndices.Length; sectorIndex++)
        {
            int firstSectorSampleIndex = sectorIndex == 0 ? 0 : iLapModel.SectorIndices[sectorIndex - 1] + 1;
            int lastSectorSampleIndex = iLapModel.SectorIndices[sectorIndex];
            for (int sampleIndex = firstSectorSampleIndex; sampleIndex <= lastSectorSampleIndex; sampleIndex++)
            {
                iLapModel.SampleModels[sampleIndex].SetCalculatedChannel(iLapModel.Session, sectorNumberChannel, sectorIndex + 1);
            }
        }
    }

    private static double SaveSectorTime(ILapModel iLapModel, int sectorIndex, SplitResult splitResult, double lastInterpolatedTime, int sampleIndex)
    {
        iLapModel.SectorIndices[sectorIndex] = sampleIndex;
        double diff = splitResult.InterpolatedValues[0] - iLapModel.SampleModels[0].GetChannelValue(VBoxChannel.TimeSeconds);

        // Does the lap time go past midnight where 86400 seconds would be one day -> subtract 0 or multiple of one day
        while (diff < 0)
        {
            diff += SecondsInDay;
        }

        iLapModel.SectorTimesStartToSector.Add(diff);

        diff = splitResult.InterpolatedValues[0] - lastInterpolatedTime;

        // Does the lap time go past midnight where 86400 seconds would be one day -> subtract 0 or multiple of one day
        while (diff < 0)
        {
            diff += SecondsInDay;
        }

        iLapModel.SectorTimesSectorToSector.Add(diff);

        // return InterpolatedTime and save mSectorTimesSectorToSector value for next sector
        return splitResult.InterpolatedValues[0];
    }

    private int GetIndexFromSplits(SplitResult splitResult, List<SplitPoint> splitPoints)
    {
        int splitIndex;
        if (splitResult.Split.ReferenceEcef.HasValue)
        {
            splitIndex = splitPoints.IndexOf(splitResult.Split);
        }
        else
        {
            // Un-saved calibration split point
            splitIndex = ((string.IsNullOrEmpty(splitResult.Split.Name)
                ? splitPoints.FindIndex(sp => Maths.Compare(
                    (double)sp.LatitudeMinutes,
                    (double)splitResult.Split.LatitudeMinutes,
                    1.0E-11) == ValueIs.Equal && Maths.Compare(
                    (double)sp.LongitudeMinutes,
                    (double)splitResult.Split.LongitudeMinutes,
                    1.0E-11) == ValueIs.Equal)
                : splitPoints.FindIndex(
                    sp => Maths.Compare(
                        sp.GateStartPoint.East,
                        splitResult.Split.GateStartPoint.East,
                        1.0E-11) == ValueIs.Equal && Maths.Compare(
                        sp.GateStartPoint.North,
                        splitResult.Split.GateStartPoint.North,
                        1.0E-11) == ValueIs.Equal)));
        }

        return splitIndex;
    }

    /// <summary>
    /// Creates the whole session lap model.
    /// </summary>
    /// <param name="iSessionModel">The session model.</param>
    /// <param name="parsedData">The parsed data.</param>
    /// <param name="noValidGpsData">True if all GPS channels have a value of 0, false otherwise.</param>
    public void CreateWholeSessionLapModel(ISessionModel iSessionModel, ParsedData parsedData, out bool noValidGpsData)
    {
        var sw = Stopwatch.StartNew();
        bool hasNoValidGpsData = false;
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Create the WholeSession lap
            ILapModel iLapModel = IServiceHelper.GetService<ILapModel>();

            // Set the duration of the session
            double duration = ((double?)parsedData.Details.EndUtcTime - (double?)parsedData.Details.StartUtcTime) ?? 0.0d;

            // Does the session go past midnight where 86400 seconds would be one day -> add a day
            while (duration < 0)
            {
                duration += SecondsInDay;
            }

            iLapModel.Duration = duration;

            // Set the distance of the session
            iLapModel.Distance = (double)parsedData.CalculatedData.DistanceMetres[^1] - (double)parsedData.CalculatedData.DistanceMetres[0];

            // Iterate through all of the samples, skipping those before the first valid GPS data
            var whileLoopIndex = 0;
            var samples = new List<ISampleModel>();
            var invalidGpsSampleCount = 0;
            var gpsDataFound = false;
            foreach (SampleAsDictionary sample in parsedData.SamplesAsDictionary)
            {
                if (!gpsDataFound)
                {
                    if (!(sample.StandardChannels.TryGetValue(VBoxChannel.Satellites, out double satellites) && sample.StandardChannels.TryGetValue(VBoxChannel.LatitudeMinutes, out double latitudeMinutes) && sample.StandardChannels.TryGetValue(VBoxChannel.LongitudeMinutes, out double longitudeMinutes)) 
                        || !(satellites > 4 && Maths.Compare(latitudeMinutes, 0.0d, 1e-11) != ValueIs.Equal 
                        && Maths.Compare(longitudeMinutes, 0.0d, 1e-11) != ValueIs.Equal))
                    {
                        whileLoopIndex++;
                        continue;
                    }

                    invalidGpsSampleCount = whileLoopIndex;
                    gpsDataFound = true;
                }

                ISampleModel iSampleModel = IServiceHelper.GetService<ISampleModel>();
                iSampleModel.StandardChannels = sample.StandardChannels;
                if (sample.CalculatedChannels.TryGetValue(this.elapsedTimeChannel, out var elapsedTime))
                {
                    iSampleModel.CalculatedChannels[this.elapsedTimeChannel] = elapsedTime;
                }

                if (sample.CalculatedChannels.TryGetValue(this.distanceChannel, out var distance))
                {
                    iSampleModel.CalculatedChannels[this.distanceChannel] = distance;
                }

                // Set the two source driven per sample dictionaries, these could also be null if the sample is a dummy sample inserted by UnitConversion
                iSampleModel.SourceCalculatedChannels = sample.CalculatedChannels;

                // Set the sample number
                iSampleModel.SetCalculatedChannel(iSessionModel, this.sampleNumberChannel, whileLoopIndex++);

                iSampleModel.SourceCanChannels = sample.CanChannels;
                samples.Add(iSampleModel);
            }

            // Load all of the standard channels
            parsedData.StandardChannelList.Where(c => !UnwantedStandardChannels.Contains(c.Key)).ForEach(
                c =>
                {
                    iSessionModel.StandardChannels[c.Key] = c.Value;
                });

            // Load all of the calculated channels
            parsedData.CalculatedChannelList.ForEach(
                c =>
                {
                    iSessionModel.CalculatedChannels[c.Key] = c.Value;
                });

            // Load all of the CAN channels
            parsedData.CanChannelList.ForEach(
                c =>
                {
                    iSessionModel.CanChannels[c.Key] = c.Value;
                });

            // Add the samples to the lap, with two dummy samples in front which provide the headway that the video will start from and two dummy samples at the end.
            var dummySample = IServiceHelper.GetService<ISampleModel>();
            var dummySamples = Enumerable.Repeat(dummySample, 2).ToList();

            var tmpSamples = dummySamples;
            tmpSamples.AddRange(samples);
            tmpSamples.AddRange(Enumerable.Repeat(IServiceHelper.GetService<ISampleModel>(), 2));

            iLapModel.AlignmentSampleModels.AddRange(tmpSamples);
            iLapModel.UpdateSampleModels();

            if (iSessionModel?.CustomLapData != null)
            {
                var startIndices = iSessionModel.CustomLapData.StartIndex.ToList();
                iLapModel.SectorIndices = startIndices.ToArray();

                for (int i = 0; i <= iLapModel.SectorIndices.Length; i++) // equal name as CalculateSectorTimes routine
                {
                    if (i == 0 && invalidGpsSampleCount > 0)
                    {
                        for (int j = 0; j <= invalidGpsSampleCount; j++)
                        {
                            iLapModel.SampleModels[j].SetCalculatedChannel(iSessionModel, this.sectorNumberChannel, 0);
                        }
                    }

                    int firstSectorSampleIndex = i == 0 ? 0 : iLapModel.SectorIndices[i - 1] + 1 - invalidGpsSampleCount;
                    int lastSectorSampleIndex = i == iLapModel.SectorIndices.Length ? iLapModel.SampleModels.Count - 1 : iLapModel.SectorIndices[i] - invalidGpsSampleCount;

                    for (int sampleIndex = firstSectorSampleIndex; sampleIndex <= lastSectorSampleIndex; sampleIndex++) // equal name as CalculateSectorTimes routine
                    {
                        if (sampleIndex < iLapModel.SampleModels.Count - 1 && sampleIndex >= 0)
                        {
                            iLapModel.SampleModels[sampleIndex].SetCalculatedChannel(iSessionModel, this.sectorNumberChannel, i);
                        }
                    }
                }
            }

            SetVideoFilenames(ref iLapModel, parsedData);

            // Add a dummy video because there always needs to be a first video file #3702 #4050
            iLapModel.VideoFilenames.Insert(0, string.Empty);

            // Complete setup of the session lap
            iLapModel.Key = iSessionModel.Key + "|All";
            iLapModel.Session = iSessionModel;
            iLapModel.LapNumber = -1; // Set to a value less than zero as this is not an actual lap
            iLapModel.SampleRate = iSessionModel.SampleRate;
            iLapModel.SampleInterval = iSessionModel.SampleInterval;
            if (iLapModel.SampleModels.Count > 0)
            {
                iLapModel.StartElapsed = iLapModel.SampleModels[0].GetChannelValue(this.elapsedTimeChannel);
                iLapModel.EndElapsed = iLapModel.SampleModels[^1].GetChannelValue(this.elapsedTimeChannel);
            }
            else
            {
                // Popup in lap view about no valid gps data
                iLapModel.StartElapsed = 0;
                iLapModel.EndElapsed = iLapModel.Duration;
                hasNoValidGpsData = true;
            }

            // Assign the WholeSessionModel
            iSessionModel.WholeSessionModel = iLapModel;
        });
        sw.Stop();
        noValidGpsData = hasNoValidGpsData;
    }

    #endregion

    private DataNowAndThen GetNowAndThen(ILapModel iLapModel, int sampleIndex, VBoxChannel channel)
    {
        double a = iLapModel.SampleModels[sampleIndex].GetChannelValue(channel);
        double b = iLapModel.SampleModels[sampleIndex - 1].GetChannelValue(channel);
        return new DataNowAndThen(a, b);
    }

    private DataNowAndThen GetNowAndThen(ILapModel iLapModel, int sampleIndex, string channelName)
    {
        double a = iLapModel.SampleModels[sampleIndex].GetChannelValue(channelName);
        double b = iLapModel.SampleModels[sampleIndex - 1].GetChannelValue(channelName);
        return new DataNowAndThen(a, b);
    }
}
#pragma warning restore SA1204
