/*
 * Turns parsed logger samples into lap models for a session. Custom lap boundaries from the UI
 * become per-lap sample lists, and a single whole-session lap is built when there are no circuits,
 * no laps, or only empty laps. Every sample carries a sample-number channel holding its index in
 * the parsed data, which lets CreateIdealLap cut sector ranges out of any lap and stitch them
 * together. CalculateSectorTimes feeds consecutive sample pairs to the library's virtual gates,
 * records start-to-sector and sector-to-sector times, then labels each sample with its sector.
 * Whole-session models are built on the WPF dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.DataTypes;
using Melmevo.LapTiming;
using Melmevo.Utilities;
using Melmevo.FileRoutines;
using ParsedData = Melmevo.FileRoutines.MelmevoDataFile.ParsedData;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;

namespace CircuitToolsV3.Implementations.Services;

/// <summary>
/// Works on the shared sessions and settings models passed in; every lap it builds is added to, or
/// stored on, a session model.
/// </summary>
public class LapService : ServiceBase, ILapService
{
	private ISessionsModel sessionsModel;
	private IGeneralSettingsModel generalSettingsModel;
	/// <summary>
	/// Channel names are looked up from localization once and used as the keys under which sample
	/// models store elapsed time, distance, sector number and sample number; an empty string is
	/// used when a lookup returns null.
	/// </summary>
	private readonly string elapsedTimeChannel;
	private readonly string distanceChannel;
	private readonly string sectorNumberChannel;
	private readonly string sampleNumberChannel;
	/// <summary>
	/// Added to a negative time difference until it is non-negative; e.g. end 10 s minus start
	/// 86390 s gives -86380, plus 86400 gives 20 s.
	/// </summary>
	private const double SecondsInDay = 86400;
	/// <summary>
	/// Tolerance for Maths.Compare when testing doubles for equality, such as a zero satellite
	/// count or matching gate coordinates.
	/// </summary>
	private const double Precision = 1e-11;

	// Channels that are not to be used in any sector time calculations
	private static readonly HashSet<VBoxChannel> UnwantedStandardChannels = new()
	{
		(VBoxChannel)288230376151711744,
		(VBoxChannel)576460752303423488,
		(VBoxChannel)72057594037927936,
		(VBoxChannel)144115188075855872
	};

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
	/// Rebuilds the session's laps from CustomLapData when present, then builds the whole-session
	/// lap if needed; both out flags are cleared first so every return path assigns them.
	/// </summary>
	public void CreateLaps(ISessionModel iSessionModel, ParsedData parsedData, out bool wholeSessionCreated, out bool noValidGpsData, bool suppressFailureNotification = false)
	{
		// Collect Startup Profiling Data
		Stopwatch stopwatch = Stopwatch.StartNew();

		wholeSessionCreated = false;
		noValidGpsData = false;
		bool customLapCreated = false;

		// The user-defined path returns straight after building custom laps, so it never falls
		// back to a whole-session lap and both out flags stay false even when no laps result.
		if (this.generalSettingsModel.SectorGenerationMode == SectorGenerationMode.UserDefined && iSessionModel.CustomLapData is not null)
		{
			iSessionModel.LapModels.Clear();
			this.CreateCustomLapModels(iSessionModel, parsedData, iSessionModel.CustomLapData, out bool customNoLapsDetected);
			stopwatch.Stop();

			return;
		}

		// Outside user-defined mode, custom data still replaces the laps. customLapCreated
		// receives CreateCustomLapModels' noLapsDetected output, so it is true when that data held
		// zero laps or when circuits exist but none is current.
		if (iSessionModel.CustomLapData is not null) // i.e. Sessions passed in from the loadsession in Select Laps window
		{
			iSessionModel.LapModels.Clear();
			this.CreateCustomLapModels(iSessionModel, parsedData, iSessionModel.CustomLapData, out customLapCreated);
		}

		// noLapsDetected means laps exist but none has samples. Together with a missing circuit or
		// an empty lap list, any of the three cases builds the whole-session lap alongside
		// whatever laps are present.
		bool noLapsDetected = iSessionModel.LapModels.Any() && !iSessionModel.LapModels.Any(l => l.SampleModels.Any());
		bool isNewCircuit = !this.sessionsModel.CircuitModels.Any();
		bool noLaps = !iSessionModel.LapModels.Any();

		if (isNewCircuit || noLaps || noLapsDetected)
		{
			// The no-laps failure is reported only for the custom-data or sample-less-laps cases,
			// not merely because no circuit exists yet.
			if (!suppressFailureNotification && (customLapCreated || noLapsDetected))
			{
				IServiceHelper.Send(FailureTypeChangedMessage.Create(FailureType.NoLapsDetected));
			}

			this.CreateWholeSessionLapModel(iSessionModel, parsedData, out noValidGpsData);
			wholeSessionCreated = true;

			// noValidGpsData comes from CreateWholeSessionLapModel and is reported separately from
			// the no-laps failure.
			if ((!suppressFailureNotification) && noValidGpsData)
			{
				IServiceHelper.Send(FailureTypeChangedMessage.Create(FailureType.NoValidGpsData));
			}
		}

		stopwatch.Stop();
	}

	/// <summary>
	/// Create an ILapModel Based on a CustomLapData structure from the UI
	/// </summary>
	/// <param name="iSessionModel">The SessionModel</param>
	/// <param name="parsedData">The ParsedData resolved by the DataFile manager</param>
	/// <param name="lapData">The CustomLapData as it was constructed in the UI (SelectLapsViewV2 or CircuitMapView)</param>
	/// <param name="noLapsDetected">out parameter that indicates that no laps were detected from the CustomLapData</param>
	private void CreateCustomLapModels(ISessionModel iSessionModel, ParsedData parsedData, LapData lapData, out bool noLapsDetected)
	{
		// Collect Startup Profiling Data
		Stopwatch stopwatch = Stopwatch.StartNew();
		long prepTimeTotal = 0;
		int totalSampleModelsCreated = 0;

		iSessionModel.CustomLapData = lapData;

		// Short laps are always kept when the data holds fewer than three laps, whatever the
		// setting.
		bool showShortLaps = this.generalSettingsModel.ShowShortLaps || (lapData.LapCount < 3);
		bool showIncompleteLaps = this.generalSettingsModel.ShowIncompleteLaps;

		// When circuits exist but none is current, no laps are built and noLapsDetected is true;
		// the session's laps stay as the caller cleared them.
		if (this.sessionsModel.CurrentCircuit is null && this.sessionsModel.CircuitModels.Count > 0)
		{
			noLapsDetected = true;
			return;
		}

		// Laps are filtered by distance only when distances exist and no finish is set. The
		// accepted band is the median lap distance divided and multiplied by 1.15, e.g. a median
		// of 2000 m accepts 1739.1 m to 2300 m; otherwise any distance passes.
		double medianDistance = lapData.Distance.Count > 0 ? lapData.Distance.Median() : -1;
		Range<double> acceptedLapDistance = medianDistance > 0 && this.sessionsModel.Finish is null ? new Range<double>(medianDistance / 1.15, medianDistance * 1.15) : new Range<double>(0, double.PositiveInfinity);

		noLapsDetected = lapData.LapCount == 0;
		int lapNumber = 1;
		// Starting at 1 makes lapNumber - numberOfLapsSkipped a zero-based index into the lapData
		// lists. A kept lap raises lapNumber and a distance-rejected lap lowers
		// numberOfLapsSkipped, so the index moves with i. E.g. lap 0 rejected and lap 1 kept gives
		// index 1 - 0 = 1, and the kept lap is numbered 1.
		int numberOfLapsSkipped = 1;
		// Copied to a list because samples are read by index below, and unfinished laps need the
		// total sample count.
		List<SampleAsDictionary> samples = parsedData.SamplesAsDictionary.ToList();

		string calculatedChannelElapsedTime = this.elapsedTimeChannel;
		string calculatedChannelDistance = this.distanceChannel;
		// Calculated channel keys in the parsed data may differ in case or surrounding spaces, so
		// they are matched trimmed and case-insensitively against the localized names. The
		// localized name is used when nothing matches or there are no samples.
		if (samples.Count > 0)
		{
			var keys = samples[0].CalculatedChannels.Keys;
			calculatedChannelElapsedTime = keys.FirstOrDefault(k => k.Trim().Equals(this.elapsedTimeChannel.Trim(), StringComparison.InvariantCultureIgnoreCase)) ?? this.elapsedTimeChannel;
			calculatedChannelDistance = keys.FirstOrDefault(k => k.Trim().Equals(this.distanceChannel.Trim(), StringComparison.InvariantCultureIgnoreCase)) ?? this.distanceChannel;
		}

		for (int i = 0; i < lapData.StartIndex.Count; i++)
		{
			// The distance test applies only to laps that have a recorded distance.
			if (!showShortLaps && i < lapData.Distance.Count && !acceptedLapDistance.Contains(lapData.Distance[i]))
			{
				numberOfLapsSkipped--;
				continue;
			}

			// A lap's window starts two samples before its start index, clamped to 0, and ends
			// three after its end index, with the copy loop stopping before dataEnd. A lap with no
			// end index runs to the session's last sample. E.g. StartIndex 100 and EndIndex 500
			// copy samples 98 to 502.
			int dataStart = lapData.StartIndex[i] - (2 * 1);

			if (dataStart < 0)
			{
				dataStart = 0;
			}

			int dataEnd = i >= lapData.EndIndex.Count ? samples.Count - 1 : lapData.EndIndex[i] + (3 * 1);
			bool isUnfinishedLap = i >= lapData.EndIndex.Count;

			// Unfinished laps are dropped unless incomplete laps are shown; neither lap counter
			// changes for them.
			if (isUnfinishedLap && !showIncompleteLaps)
			{
				continue;
			}

			ILapModel iLapModel = IServiceHelper.GetService<ILapModel>();
			iLapModel.Session = iSessionModel;
			iLapModel.IsUnfinishedLap = isUnfinishedLap;
			// Duration prefers the recorded lap time and otherwise takes the elapsed-time
			// difference across the window, wrapped forward by whole days if negative. Distance
			// follows the same pattern without wrapping.
			double duration = (i < lapData.Time.Count) ? lapData.Time[i] : (samples[dataEnd].CalculatedChannels.GetValueOrDefault(calculatedChannelElapsedTime, 0) - samples[dataStart].CalculatedChannels.GetValueOrDefault(calculatedChannelElapsedTime, 0));
			while (duration < 0)
			{
				duration += SecondsInDay;
			}

			iLapModel.Duration = duration;
			iLapModel.Distance = (i < lapData.Distance.Count) ? lapData.Distance[i] : (samples[dataEnd].CalculatedChannels.GetValueOrDefault(calculatedChannelDistance, 0) - samples[dataStart].CalculatedChannels.GetValueOrDefault(calculatedChannelDistance, 0));
			// For unfinished laps, or when the index is at or past LapCount, the start comes from
			// the sample at the lap's start index and the end from the session's last sample.
			if (isUnfinishedLap || (lapNumber - numberOfLapsSkipped) >= lapData.LapCount)
			{
				iLapModel.StartElapsed = samples[lapData.StartIndex[lapNumber - numberOfLapsSkipped]].CalculatedChannels.GetValueOrDefault(calculatedChannelElapsedTime, 0);
				iLapModel.EndElapsed = samples[^1].CalculatedChannels.GetValueOrDefault(calculatedChannelElapsedTime, 0);
			}
			else
			{
				iLapModel.StartElapsed = lapData.StartElapsed[lapNumber - numberOfLapsSkipped];
				iLapModel.EndElapsed = lapData.EndElapsed[lapNumber - numberOfLapsSkipped];
			}

			ISampleModel? previousSample = null;

			// Create SampleModels for this LapModel and add them
			Stopwatch dataStartStopWatch = Stopwatch.StartNew();
			int sampleModelsCreated = 0;
			// Each sample in the window becomes a new sample model. Standard channels are copied
			// except the unwanted set, elapsed time and distance are stored under the localized
			// names, and the source calculated and CAN channel dictionaries are attached.
			for (int j = dataStart; j < dataEnd && j < samples.Count; j++)
			{
				SampleAsDictionary currentSample = samples[j];
				ISampleModel iSampleModel = IServiceHelper.GetService<ISampleModel>();

				foreach (var channel in currentSample.StandardChannels)
				{
					if (UnwantedStandardChannels.Contains(channel.Key))
					{
						continue;
					}

					iSampleModel.StandardChannels[channel.Key] = channel.Value;
				}

				if (currentSample.CalculatedChannels.TryGetValue(calculatedChannelElapsedTime, out double seconds))
				{
					iSampleModel.CalculatedChannels[this.elapsedTimeChannel] = seconds;
				}

				if (currentSample.CalculatedChannels.TryGetValue(calculatedChannelDistance, out double metres))
				{
					iSampleModel.CalculatedChannels[this.distanceChannel] = metres;
				}

				iSampleModel.SourceCalculatedChannels = currentSample.CalculatedChannels;
				// The sample-number channel holds j, the sample's index in the whole parsed
				// session. CreateIdealLap uses it to find sector ranges and to pick matching
				// alignment samples from another lap.
				iSampleModel.SetCalculatedChannel(iLapModel.Session, this.sampleNumberChannel, j);
				iSampleModel.SourceCanChannels = currentSample.CanChannels;
				iLapModel.AlignmentSampleModels.Add(iSampleModel);
				sampleModelsCreated++;
			}
			dataStartStopWatch.Stop();
			prepTimeTotal += dataStartStopWatch.ElapsedMilliseconds;
			totalSampleModelsCreated += sampleModelsCreated;

			// Units are set on the session each time a lap is built; the same values are written
			// every time.
			iLapModel.Session.SetChannelUnits(VBoxChannel.Speed, "km/h");
			iLapModel.Session.SetChannelUnits(VBoxChannel.Heading, "°");
			iLapModel.Session.SetChannelUnits(VBoxChannel.Height, "m");
			iLapModel.Session.SetChannelUnits(VBoxChannel.VerticalVelocity, "km/h");

			// Samples reporting zero satellites take latitude and longitude from the last sample
			// in this lap with a nonzero count. Zero-satellite samples before the first valid one
			// keep their own values.
			foreach (ISampleModel iSampleModel in iLapModel.AlignmentSampleModels)
			{
				if (Maths.Compare(iSampleModel.GetChannelValue(VBoxChannel.Satellites), 0, Precision).IsTrue())
				{
					if (previousSample is not null)
					{
						iSampleModel.SetStandardChannel(iLapModel.Session, VBoxChannel.Latitude, previousSample.GetChannelValue(VBoxChannel.Latitude));
						iSampleModel.SetStandardChannel(iLapModel.Session, VBoxChannel.Longitude, previousSample.GetChannelValue(VBoxChannel.Longitude));
					}
				}
				else
				{
					previousSample = iSampleModel;
				}
			}

			// An empty entry is put in front of the resolved video paths and any placeholders.
			AddVideosToLapModel(ref iLapModel, parsedData);
			iLapModel.VideoFilenames.Insert(0, string.Empty);
			// UpdateSampleModels runs once the alignment samples are complete. The key is the
			// session key plus |Lap and the lap number, e.g. <session key>|Lap3 for the third kept
			// lap.
			iLapModel.UpdateSampleModels();
			iLapModel.Key = $"{iSessionModel.Key}|Lap{lapNumber}";
			iLapModel.LapNumber = lapNumber;
			iLapModel.SampleRate = iSessionModel.SampleRate;
			iLapModel.SampleInterval = iSessionModel.SampleInterval;

			iSessionModel.LapModels.Add(iLapModel);
			lapNumber++;
		}
		stopwatch.Stop();
	}

	/// <summary>
	/// Work out the video files for this lap, and add them to the LapModel
	/// </summary>
	/// <param name="iLapModel">The ILapModel needing the filenames</param>
	/// <param name="parsedData">The ParsedData from the RDF file</param>
	private static void AddVideosToLapModel(ref ILapModel iLapModel, ParsedData parsedData)
	{
		// Without an AVI list the lap gets a single placeholder path. Otherwise each listed file
		// is resolved against the data file's directory and replaced by the placeholder if it does
		// not exist. The list is then padded with placeholders up to the largest FileIndex value;
		// e.g. two files and a largest index of 4 add two placeholders.
		string videoMissing = ChannelNameResolver.PlaceholderVideoPath;

		if (parsedData.Data.AviFiles is null)
		{
			iLapModel.VideoFilenames = [videoMissing];
			return;
		}

		AviData maxFileIndex = parsedData.Data.AviFiles.FileIndex.Max();

		string GetFilePath(string f)
		{
			string fp = Path.Combine(parsedData.Details.TheFile.DirectoryName ?? string.Empty, f);
			return !File.Exists(fp) ? videoMissing : fp;
		}

		List<string>? iLapModelVideos = parsedData.Data.AviFiles?.Files.Select(GetFilePath).ToList();

		if (iLapModelVideos is not null)
		{
			// A largest index at or below the number of files adds no placeholders.
			int placeholdersNeeded = (int)maxFileIndex - iLapModelVideos.Count;

			if (placeholdersNeeded > 0)
			{
				iLapModelVideos.AddRange(Enumerable.Repeat(videoMissing, placeholdersNeeded));
			}
		}

		iLapModel.VideoFilenames = iLapModelVideos ?? [videoMissing];
	}

	public (ILapModel? iLapModel, List<(int sessionIndex, int lapIndex)> userSelectedSessionsAndLaps) CreateIdealLap(int? sourceSessionIndex = null, List<(int sessionIndex, int lapIndex)>? customSessionsAndLaps = null)
	{
		// With no source index, session 0 decides whether any laps exist and how many sectors
		// there are. An empty session returns null with a single (0,0) pair.
		if (!this.sessionsModel.SessionModels[sourceSessionIndex ?? 0].LapModels.Any())
		{
			// Couldn't create an ideal lap, so return null which is used in circuitmapview 
			// to revert the selected session lap indexes back to the loaded from ini file and the currently displayed ideal lap 
			return (null, Enumerable.Repeat((0,0), 1).ToList());
		}

		// The sector count is the most any lap in that session has. Best times start at
		// double.MaxValue so any real time replaces them.
		int maximumNumberOfSectors = this.sessionsModel.SessionModels[sourceSessionIndex ?? 0].LapModels.Max(l => l.SectorTimesSectorToSector.Count);
		List<double> bestSectorTimes = new(Enumerable.Repeat(double.MaxValue, maximumNumberOfSectors));
		int[] bestSectorSessionIndices = new int[maximumNumberOfSectors];
		int[] bestSectorLapIndices = new int[maximumNumberOfSectors];
		// A given source index restricts the search to that one session; without it, every session
		// from 0 to the last is scanned.
		int finalSessionToScan = sourceSessionIndex ?? (this.sessionsModel.SessionModels.Count - 1);

		for (int sectorIndex = 0; sectorIndex < maximumNumberOfSectors; sectorIndex++)
		{
			for (int sessionIndex = sourceSessionIndex ?? 0; sessionIndex <= finalSessionToScan; sessionIndex++)
			{
				for (int lapIndex = 0; lapIndex < this.sessionsModel.SessionModels[sessionIndex].LapModels.Count; lapIndex++)
				{
					ILapModel iLapModel = this.sessionsModel.SessionModels[sessionIndex].LapModels[lapIndex];

					// Laps with fewer sectors are skipped for this sector, and the strict
					// comparison keeps the first lap found when times tie.
					if (iLapModel.SectorTimesSectorToSector.Count - 1 < sectorIndex || iLapModel.SectorTimesSectorToSector[sectorIndex] >= bestSectorTimes[sectorIndex])
					{
						continue;
					}

					bestSectorTimes[sectorIndex] = iLapModel.SectorTimesSectorToSector[sectorIndex];
					bestSectorSessionIndices[sectorIndex] = sessionIndex;
					bestSectorLapIndices[sectorIndex] = lapIndex;
				}
			}
		}

		ILapModel iLapModelIdeal = IServiceHelper.GetService<ILapModel>();
		// The key ends in |Multi when sessions are combined and |Ideal when one session is used;
		// the Multi suffix later decides whose AviStartTimes are reset.
		iLapModelIdeal.Key = this.sessionsModel.SessionModels[sourceSessionIndex ?? 0].Key + (sourceSessionIndex is null ? "|Multi" : "|Ideal");
		iLapModelIdeal.Session = this.sessionsModel.SessionModels[sourceSessionIndex ?? 0];

		//if this variable's value is 0 it means that he hasn't selected sector times yet but have sessions,
		//so we create a new ideal lap based on the best sectors, and we add them here
		List<(int sessionIndex, int lapIndex)> customSecondSessionAndLaps = customSessionsAndLaps ?? new();
		// Without a caller-supplied selection, the best lap for each sector is used; this list is
		// the second return value.
		if (customSecondSessionAndLaps.Count == 0)
		{
			for (int i = 0; i < maximumNumberOfSectors; i++)
			{
				customSecondSessionAndLaps.Add((bestSectorSessionIndices[i], bestSectorLapIndices[i]));
			}
		}

		iLapModelIdeal.SectorIndices = new int[customSecondSessionAndLaps.Count];
		List<(int start, int end)> ranges = new();

		// Sample ranges come from the lap the selection names for each sector, or from the best
		// lap when the selection has no entry for it. Each range runs from the first to the last
		// sample number tagged with that sector, widened by two samples before the first sector
		// and two after the last.
		// Sectors with no tagged samples add no range, so the stitching loop stops at whichever
		// list ends first.
		for (int sectorIndex = 0; sectorIndex < maximumNumberOfSectors; sectorIndex++)
		{
			int sessionIndex = sectorIndex < customSecondSessionAndLaps.Count ? customSecondSessionAndLaps[sectorIndex].sessionIndex : bestSectorSessionIndices[sectorIndex];
			int lapIndex = sectorIndex < customSecondSessionAndLaps.Count ? customSecondSessionAndLaps[sectorIndex].lapIndex : bestSectorLapIndices[sectorIndex];

			List<ISampleModel> sampleModels = this.sessionsModel.SessionModels[sessionIndex].LapModels[lapIndex].SampleModels
				.Where(s => (int)s.GetChannelValue(this.sectorNumberChannel) == sectorIndex + 1)
				.ToList();

			if (sampleModels.Count > 0)
			{
				int low = (int)sampleModels[0].GetChannelValue(this.sampleNumberChannel);
				int high = (int)sampleModels[^1].GetChannelValue(this.sampleNumberChannel);

				low -= sectorIndex == 0 ? 2 : 0;
				high += sectorIndex == maximumNumberOfSectors - 1 ? 2 : 0;

				ranges.Add((low, high));
			}
		}

		// These counters carry across all stitched sectors; resetNeeded is true only for the very
		// first sample of the ideal lap.
		double distance = double.NaN;
		double elapsedTime = double.NaN;
		double totalDistance = double.NaN;
		bool resetNeeded = true;

		//this custom sessions and laps comes from the dropdown of each sector, if he haven't selected the multio or one of the laps, we use the same one that
		// came when the ideal lap was create, if he selects one or both of them, we change this variable to those sectors, so when he changes a sector in the dropdown
		// the ideal lap is recreated and used the others sectors he already used before
		for (int i = 0; i < customSecondSessionAndLaps.Count && i < ranges.Count; i++)
		{
			(int secondSessionIndex, int secondLapIndex) = customSecondSessionAndLaps[i];
			// Samples whose sample numbers run from one before the range start to the range end
			// are taken through Copy. The extra leading sample only supplies the first distance
			// difference and is removed below.
			ILapModel secondILapModel = this.sessionsModel.SessionModels[secondSessionIndex].LapModels[secondLapIndex];
			List<ISampleModel> alignmentSampleModels = secondILapModel.AlignmentSampleModels
				.Where(s => (int)s.GetChannelValue(this.sampleNumberChannel) >= ranges[i].start - 1 && s.GetChannelValue(this.sampleNumberChannel) <= ranges[i].end)
				.ToList()
				.Copy();

			// Frame rate comes from the session's first non-empty video, falling back to 30 when
			// there is none or it is 0. Its reciprocal is the frame period, e.g. 25 fps gives 0.04
			// s.
			double frameRate = this.sessionsModel.SessionModels[secondSessionIndex].VideoFileInfo.FirstOrDefault(v => !v.IsEmpty)?.FramesPerSecond ?? 30;
			if (frameRate == 0)
			{
				frameRate = 30;
			}

			double frameRateAsDouble = 1 / frameRate;
			List<double> distanceBetweenSamples = new();
			// distanceBetweenSamples[k] is the distance from sample k to sample k+1. After the
			// first sample is removed, entry j is the step into remaining sample j. E.g. distances
			// 100, 101.5 and 103 give steps of 1.5 and 1.5 for the two kept samples.
			List<double> distanceBySampleModelList = alignmentSampleModels.GetChannelValues(this.distanceChannel).ToList();

			for (int j = 1; j < alignmentSampleModels.Count; j++)
			{
				double distanceOfCurrentCalculateChannel = distanceBySampleModelList[j] - distanceBySampleModelList[j - 1];
				distanceBetweenSamples.Add(distanceOfCurrentCalculateChannel);
			}

			if (alignmentSampleModels.Count > 0)
			{
				alignmentSampleModels.RemoveAt(0);
			}

			for (int j = 0; j < alignmentSampleModels.Count; j++)
			{
				// The first sample of the whole ideal lap zeroes the counters and its channels;
				// its distance then becomes its own step.
				if (resetNeeded)
				{
					distance = 0;
					elapsedTime = 0;
					totalDistance = 0;

					alignmentSampleModels[j].SetStandardChannel(secondILapModel.Session, VBoxChannel.UtcTime, 0);
					alignmentSampleModels[j].SetStandardChannel(secondILapModel.Session, VBoxChannel.ElapsedTime, 0);
					alignmentSampleModels[j].SetStandardChannel(secondILapModel.Session, VBoxChannel.ValidData, 0);
					alignmentSampleModels[j].SetCalculatedChannel(secondILapModel.Session, this.distanceChannel, distanceBetweenSamples[j]);
					alignmentSampleModels[j].SetCalculatedChannel(secondILapModel.Session, this.elapsedTimeChannel, 0);
					resetNeeded = false;
				}
				else
				{
					// totalDistance accumulates the chosen session's SampleInterval, rounded to
					// three decimals, and is written to UtcTime. UtcTime therefore runs from 0 in
					// steps of that interval through every stitched sector.
					totalDistance = Math.Round(totalDistance + this.sessionsModel.SessionModels[customSecondSessionAndLaps[i].sessionIndex].SampleInterval, 3, MidpointRounding.AwayFromZero);
				}

				alignmentSampleModels[j].SetStandardChannel(secondILapModel.Session, VBoxChannel.UtcTime, totalDistance);
				alignmentSampleModels[j].SetStandardChannel(secondILapModel.Session, VBoxChannel.ValidData, 0);

				distance += distanceBetweenSamples[j];
				alignmentSampleModels[j].SetCalculatedChannel(secondILapModel.Session, this.distanceChannel, distance);

				// Elapsed time stays 0 for the first three samples of the first sector and then
				// grows by SampleInterval, e.g. with 0.1 s the fourth sample reads 0.1. The
				// ElapsedTime standard channel gets the same value in milliseconds, except those
				// first three samples, which get two frame periods (80 at 25 fps).
				elapsedTime = (i == 0 && j < 3) ? 0 : Math.Round(elapsedTime + this.sessionsModel.SessionModels[customSecondSessionAndLaps[i].sessionIndex].SampleInterval, 3, MidpointRounding.AwayFromZero);
				alignmentSampleModels[j].SetCalculatedChannel(secondILapModel.Session, this.elapsedTimeChannel, elapsedTime);

				double value = ((i == 0 && j < 3) ? frameRateAsDouble * 2 : elapsedTime) * 1000;
				alignmentSampleModels[j].SetStandardChannel(secondILapModel.Session, VBoxChannel.ElapsedTime, value);
			}

			// An empty range ends the stitching, so no later sectors are appended.
			if (alignmentSampleModels.Count < 1)
			{
				break;
			}

			// For sectors after the first, the leading sample is dropped when its sample number
			// equals that of the ideal lap's first alignment sample.
			List<ISampleModel> resultAlignmentSampleModelList = alignmentSampleModels.Skip(i != 0 && (int)alignmentSampleModels[0].GetChannelValue(this.sampleNumberChannel) == (int)iLapModelIdeal.AlignmentSampleModels[0].GetChannelValue(this.sampleNumberChannel) ? 1 : 0).ToList();
			iLapModelIdeal.AlignmentSampleModels.AddRange(resultAlignmentSampleModelList);
			iLapModelIdeal.UpdateSampleModels();
			// SectorIndices[i] marks the last sample index of stitched sector i within the ideal
			// lap's samples.
			iLapModelIdeal.SectorIndices[i] = iLapModelIdeal.SampleModels.Count - 1;

			// Sector-to-sector times come from the laps the selection names, falling back to the
			// best times found above. Start-to-sector times are their running sum, e.g. 30,
			// 25, 40 give 30, 55, 95, and both lists are rebuilt after every stitched sector.
			iLapModelIdeal.SectorTimesSectorToSector = bestSectorTimes.Select((best, k) =>
			{
				if (k >= customSecondSessionAndLaps.Count)
				{
					return best;
				}

				var selectedTimes = this.sessionsModel.SessionModels[customSecondSessionAndLaps[k].sessionIndex].LapModels[customSecondSessionAndLaps[k].lapIndex].SectorTimesSectorToSector;
				return k < selectedTimes.Count ? selectedTimes[k] : best;
			}).ToList();
			iLapModelIdeal.SectorTimesStartToSector = Enumerable.Repeat(0.0, iLapModelIdeal.SectorTimesSectorToSector.Count).ToList();

			for (int sector = 1; sector < iLapModelIdeal.SectorTimesSectorToSector.Count; sector++)
			{
				if (sector == 1)
				{
					iLapModelIdeal.SectorTimesStartToSector[0] = iLapModelIdeal.SectorTimesSectorToSector[0];
				}
				iLapModelIdeal.SectorTimesStartToSector[sector] = iLapModelIdeal.SectorTimesStartToSector[sector - 1] + iLapModelIdeal.SectorTimesSectorToSector[sector];
			}

			// The first AVI start time is forced to 0, and added if the list is empty. For a Multi
			// lap this is on the sessions model; otherwise it is on the session that supplied this
			// sector.
			if (iLapModelIdeal.Key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
			{
				if (!this.sessionsModel.AviStartTimes.Any())
				{
					this.sessionsModel.AviStartTimes.Add(0);
				}
				else
				{
					this.sessionsModel.AviStartTimes[0] = 0; // Force start time to 0 based on RTMAPS
				}
			}
			else
			{
				if (!this.sessionsModel.SessionModels[customSecondSessionAndLaps[i].sessionIndex].AviStartTimes.Any())
				{
					this.sessionsModel.SessionModels[customSecondSessionAndLaps[i].sessionIndex].AviStartTimes.Add(0);
				}
				else
				{
					this.sessionsModel.SessionModels[customSecondSessionAndLaps[i].sessionIndex].AviStartTimes[0] = 0; // Force start time to 0 based on RTMAPS
				}
			}
		}

		// When nothing was stitched, the result is the same null return as for an empty source
		// session.
		if (iLapModelIdeal.SampleModels.Count == 0)
		{
			return (null, Enumerable.Repeat((0,0), 1).ToList());
		}

		// The ideal lap gets a single ideal placeholder video and takes its timing from the source
		// session (session 0 when combining) before Recalculate runs. Maximum velocity is the
		// highest Speed among the stitched samples.
		string idealPlaceholderPath = ChannelNameResolver.IdealPlaceholderPath;
		iLapModelIdeal.VideoFilenames = Enumerable.Repeat(idealPlaceholderPath, 1).ToList();
		iLapModelIdeal.SampleInterval = this.sessionsModel.SessionModels[sourceSessionIndex ?? 0].SampleInterval;
		iLapModelIdeal.SampleRate = this.sessionsModel.SessionModels[sourceSessionIndex ?? 0].SampleRate;
		iLapModelIdeal.Session = this.sessionsModel.SessionModels[sourceSessionIndex ?? 0];

		iLapModelIdeal.Recalculate();

		if (iLapModelIdeal.SampleModels.Count > 0)
		{
			iLapModelIdeal.MaximumVelocity = iLapModelIdeal.SampleModels.Max(s => s.GetChannelValue(VBoxChannel.Speed));
		}

		return (iLapModelIdeal, customSecondSessionAndLaps);
	}

	static void SetSectorChannel(ILapModel iLapModel)
	{
		// Labels samples with 1-based sector numbers: sector k covers the samples after the
		// previous sector's last index through SectorIndices[k]. E.g. indices 10 and 25 make
		// samples 0 to 10 sector 1 and 11 to 25 sector 2. Samples after the last index are not
		// written here.
		string sectorNumber = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;

		for (int sectorIndex = 0; sectorIndex < iLapModel.SectorIndices.Length; sectorIndex++)
		{
			int start = sectorIndex == 0 ? 0 : iLapModel.SectorIndices[sectorIndex - 1] + 1;

			for (int sampleInLap = iLapModel.SectorIndices[sectorIndex], sampleInSector = start; sampleInSector <= sampleInLap; sampleInSector++)
			{
				iLapModel.SampleModels[sampleInSector].SetCalculatedChannel(iLapModel.Session, sectorNumber, sectorIndex + 1);
			}
		}
	}

	private static double CalculateSectorTimeFromTimePoint(ILapModel iLapModel, int sectorIndex, SplitResult splitResult, double lastInterpolatedTime, int sampleIndex)
	{
		const int sampleOffset = 0;
		// Records the sample where the gate was crossed as the end of this sector. Start-to-sector
		// is the interpolated crossing time minus the lap's first UTC time; sector-to-sector is
		// the crossing minus the previous crossing; both are wrapped forward by whole days. E.g.
		// first sample 100.0, previous crossing 100.0 and crossing 130.25 give 30.25 for both. The
		// crossing time is returned to become the next previous crossing.
		iLapModel.SectorIndices[sectorIndex] = sampleIndex + sampleOffset;

		double startToSectorFirstValue = splitResult.InterpolatedValues[0] - iLapModel.SampleModels[0].GetChannelValue(VBoxChannel.UtcTime);
		while (startToSectorFirstValue < 0)
		{
			startToSectorFirstValue += SecondsInDay;
		}

		iLapModel.SectorTimesStartToSector.Add(startToSectorFirstValue);

		double sectorToSectorFirstValue = splitResult.InterpolatedValues[0] - lastInterpolatedTime;
		while (sectorToSectorFirstValue < 0)
		{
			sectorToSectorFirstValue += SecondsInDay;
		}

		iLapModel.SectorTimesSectorToSector.Add(sectorToSectorFirstValue);

		return splitResult.InterpolatedValues[0];
	}

	/// <summary>
	/// Find the index of the SplitResult in the SplitPoints
	/// </summary>
	private static int FindSectorIndexOfSplitResult(SplitResult splitResult, List<SplitPoint> splitPoints)
	{
		// Splits with a reference ECEF position are found with IndexOf. Unnamed splits are matched
		// by latitude and longitude minutes, and named ones by gate start east and north, each
		// within Precision. A result of -1 means no match; it is never above the assigned index in
		// CalculateSectorTimes, so it is ignored there.
		return splitResult.Split.ReferenceEcef.HasValue ? splitPoints.IndexOf(splitResult.Split) : string.IsNullOrEmpty(splitResult.Split.Name) ? splitPoints.FindIndex(sp => Maths.Compare((double)sp.LatitudeMinutes, (double)splitResult.Split.LatitudeMinutes, Precision).IsTrue() && Maths.Compare((double)sp.LongitudeMinutes, (double)splitResult.Split.LongitudeMinutes, Precision).IsTrue()) : splitPoints.FindIndex(sp => Maths.Compare(sp.GateStartPoint.East, splitResult.Split.GateStartPoint.East, Precision).IsTrue() && Maths.Compare(sp.GateStartPoint.North, splitResult.Split.GateStartPoint.North, Precision).IsTrue());
	}

	public void CreateWholeSessionLapModel(ISessionModel iSessionModel, ParsedData parsedData, out bool noValidGpsData)
	{
		// Collect Startup Profiling Data
		Stopwatch stopwatch = Stopwatch.StartNew();
		// Kept in a local because an out parameter cannot be used inside the dispatcher lambda; it
		// is copied to noValidGpsData after Invoke returns.
		bool noValidGPSData = false;

		// Dispatcher.Invoke runs the whole build on the WPF UI thread and waits for it to finish.
		Application.Current.Dispatcher.Invoke(delegate
		{
			ILapModel iLapModel = IServiceHelper.GetService<ILapModel>();

			// If either UTC time is missing, the nullable difference is null and the duration
			// becomes 0; a negative difference is wrapped forward by whole days.
			double s = ((double?)parsedData.Details.EndUtcTime - (double?)parsedData.Details.StartUtcTime) ?? 0;

			while (s < 0)
			{
				s += SecondsInDay;
			}

			iLapModel.Duration = s;
			iLapModel.Distance = (double)parsedData.CalculatedData.DistanceMetres[^1] - (double)parsedData.CalculatedData.DistanceMetres[0];

			List<ISampleModel> sampleModelList = new();
			int index = 0;
			int firstValidIndex = 0;
			bool initialised = false;

			string elapsedChannelName = this.elapsedTimeChannel;
			string distanceChannelname = this.distanceChannel;
			bool channelNamesCalculated = false;

			// Samples are skipped until the first one with more than four satellites and nonzero
			// latitude and longitude; every later sample is kept whatever its quality. index
			// counts skipped samples too, so the sample-number channel holds the position in the
			// parsed data and firstValidIndex equals the number of leading samples dropped.
			foreach (SampleAsDictionary s1 in parsedData.SamplesAsDictionary)
			{
				if (!initialised)
				{
					bool b1 = s1.StandardChannels.TryGetValue(VBoxChannel.Satellites, out double satellites);
					bool b2 = s1.StandardChannels.TryGetValue(VBoxChannel.Latitude, out double latitude);
					bool b3 = s1.StandardChannels.TryGetValue(VBoxChannel.Longitude, out double longitude);

					initialised = b1 && b2 && b3 && satellites > 4 && Maths.Compare(latitude, 0, Precision).IsNotTrue() && Maths.Compare(longitude, 0, Precision).IsNotTrue();

					if (!initialised)
					{
						index++;
						continue;
					}

					firstValidIndex = index;
				}

				// Channel names are matched once, against the first kept sample, trimmed and
				// case-insensitively.
				if (!channelNamesCalculated)
				{
					var keys = s1.CalculatedChannels.Keys;
					elapsedChannelName = keys.FirstOrDefault(k => k.Trim().Equals(this.elapsedTimeChannel.Trim(), StringComparison.InvariantCultureIgnoreCase)) ?? this.elapsedTimeChannel;
					distanceChannelname = keys.FirstOrDefault(k => k.Trim().Equals(this.distanceChannel.Trim(), StringComparison.InvariantCultureIgnoreCase)) ?? this.distanceChannel;
					channelNamesCalculated = true;
				}

				ISampleModel iSampleModel = IServiceHelper.GetService<ISampleModel>();
				// Unlike custom laps, the standard channel dictionary is assigned whole, without
				// removing the unwanted channels.
				iSampleModel.StandardChannels = s1.StandardChannels;

				if (s1.CalculatedChannels.TryGetValue(elapsedChannelName, out double seconds))
				{
					iSampleModel.CalculatedChannels[this.elapsedTimeChannel] = seconds;
				}

				if (s1.CalculatedChannels.TryGetValue(distanceChannelname, out double metres))
				{
					iSampleModel.CalculatedChannels[this.distanceChannel] = metres;
				}

				iSampleModel.SourceCalculatedChannels = s1.CalculatedChannels;
				iSampleModel.SetCalculatedChannel(iSessionModel, this.sampleNumberChannel, index++);
				iSampleModel.SourceCanChannels = s1.CanChannels;
				sampleModelList.Add(iSampleModel);
			}

			// Session-level channel lists leave out the unwanted standard channels. Calculated and
			// CAN channel names are trimmed before being stored, and each channel's Name is
			// updated to match.
			parsedData.StandardChannelList.Where(c => !UnwantedStandardChannels.Contains(c.Key)).ForEach(c => iSessionModel.StandardChannels[c.Key] = c.Value);
			parsedData.CalculatedChannelList.ForEach(c =>
			{
				string channelName = c.Key.Trim();
				c.Value.Name = channelName;
				iSessionModel.CalculatedChannels[channelName] = c.Value;
			});
			parsedData.CanChannelList.ForEach(c =>
			{
				string channelName = c.Key.Trim();
				c.Value.Name = channelName;
				iSessionModel.CanChannels[channelName] = c.Value;
			});

			// The samples are padded with two blank sample models at each end before
			// UpdateSampleModels runs; Enumerable.Repeat puts the same instance in both slots of
			// each pair.
			List<ISampleModel> sampleModelListWithStartingDummies = Enumerable.Repeat(IServiceHelper.GetService<ISampleModel>(), 2).ToList();
			sampleModelListWithStartingDummies.AddRange(sampleModelList);
			sampleModelListWithStartingDummies.AddRange(Enumerable.Repeat(IServiceHelper.GetService<ISampleModel>(), 2));
			iLapModel.AlignmentSampleModels.AddRange(sampleModelListWithStartingDummies);
			iLapModel.UpdateSampleModels();

			// SET THE SECTORS CHANNEL FOR THE CUSTOM SECTORS
			if (iSessionModel.CustomLapData is not null)
			{
				// Save off the starting indexes from custom sectors somewhere
				List<int> startIndexesFromCustomSectors = iSessionModel.CustomLapData.StartIndex.ToList(); // Make a copy, as sticking to the same reference isn't good

				// SectorIndices takes the custom start indexes, which are positions in the parsed
				// data; subtracting firstValidIndex maps them onto the kept samples. The loop runs
				// one past the last index, so samples after the final start form a last sector.
				// E.g. firstValidIndex 5 with starts 105 and 205 gives sector 0 over 0 to 100,
				// sector 1 over 101 to 200, and sector 2 from 201 on.
				iLapModel.SectorIndices = startIndexesFromCustomSectors.ToArray();

				// For each custom sector
				for (int sectorIndex = 0; sectorIndex <= iLapModel.SectorIndices.Length; sectorIndex++)
				{
					// If we're at the first sector but there are some samples before the "track starts"
					// Set all those samples to be sector number 0
					if (sectorIndex == 0 && firstValidIndex > 0)
					{
						for (int sampleInSector = 0; sampleInSector <= firstValidIndex; sampleInSector++)
						{
							iLapModel.SampleModels[sampleInSector].SetCalculatedChannel(iSessionModel, this.sectorNumberChannel, 0);
						}
					}

					int start = sectorIndex == 0 ? 0 : iLapModel.SectorIndices[sectorIndex - 1] + 1 - firstValidIndex; // Essentially this is just the previous sample index + 1

					int end = sectorIndex == iLapModel.SectorIndices.Length
						? iLapModel.SampleModels.Count - 1
						: iLapModel.SectorIndices[sectorIndex] - firstValidIndex;

					for (int sampleInLap = start; sampleInLap <= end; sampleInLap++)
					{
						// Indices outside the sample list are skipped, and the final sample is
						// never labelled here.
						if ((sampleInLap < iLapModel.SampleModels.Count - 1) && (sampleInLap >= 0))
						{
							iLapModel.SampleModels[sampleInLap].SetCalculatedChannel(iSessionModel, this.sectorNumberChannel, sectorIndex);
						}
					}
				}
				// END OF SECTORS CHANNEL SETTING THINGS
			}

			AddVideosToLapModel(ref iLapModel, parsedData);
			iLapModel.VideoFilenames.Insert(0, string.Empty);
			iLapModel.Key = iSessionModel.Key + "|All";
			iLapModel.Session = iSessionModel;
			// LapNumber -1 and the |All key mark the whole-session lap.
			iLapModel.LapNumber = -1;
			iLapModel.SampleRate = iSessionModel.SampleRate;
			iLapModel.SampleInterval = iSessionModel.SampleInterval;

			// Start and end elapsed times come from the first and last samples. Only an empty
			// sample list reports no valid GPS data, using the duration as the end time.
			if (iLapModel.SampleModels.Count > 0)
			{
				iLapModel.StartElapsed = iLapModel.SampleModels[0].GetChannelValue(this.elapsedTimeChannel);
				iLapModel.EndElapsed = iLapModel.SampleModels[^1].GetChannelValue(this.elapsedTimeChannel);
			}
			else
			{
				iLapModel.StartElapsed = 0;
				iLapModel.EndElapsed = iLapModel.Duration;
				noValidGPSData = true;
			}

			iSessionModel.WholeSessionModel = iLapModel;
		});
		stopwatch.Stop();
		noValidGpsData = noValidGPSData;
	}

	/// <summary>
	/// Calculate sector times using defined split points / trigger lines
	/// </summary>
	/// <param name="iLapModel">The ILapModel to have sector times calculated</param>
	/// <param name="splitPoints">The SplitPoints to use when calculating the times</param>
	public void CalculateSectorTimes(ILapModel iLapModel, List<SplitPoint> splitPoints)
	{
		// A lap without samples keeps its sector times untouched.
		if (iLapModel.SampleModels.Count == 0)
		{
			return;
		}

		// The virtual gate calls take no split list, so the splits and gate width are stored in
		// Global.Instance and the gate information is computed before the loop.
		Global.Instance.Splits = new ObservableCollection<SplitPoint>(splitPoints);
		Global.Instance.GateWidthMetres = (DistanceMetres)this.generalSettingsModel.GateWidthMetres;
		Melmevo.LapTiming.LapTiming.CalculateVirtualGateInformation();

		SpeedKilometresPerHour minSpeed = new(0.8);
		TimeSeconds maxDt = new(5);

		// The first sample's UTC time acts as the previous crossing, so the first sector is timed
		// from the lap start.
		double lastInterpolatedTime = iLapModel.SampleModels[0].GetChannelValue(VBoxChannel.UtcTime);

		iLapModel.SectorTimesSectorToSector.Clear();
		iLapModel.SectorTimesStartToSector.Clear();

		int assignedSplitIndex = -1;
		// Starts at 1 because each step pairs a sample with the one before it.
		for (int i = 1; i < iLapModel.SampleModels.Count; i++)
		{
			DataNowAndThen latitude = DataNowAndThenFromChannels(iLapModel, i, VBoxChannel.Latitude);
			DataNowAndThen longitude = DataNowAndThenFromChannels(iLapModel, i, VBoxChannel.Longitude);

			SpeedKilometresPerHour velocity = new(iLapModel.SampleModels[i].GetChannelValue(VBoxChannel.Speed));
			// MaximumVelocity only ever rises here, starting from the value the lap already holds.
			iLapModel.MaximumVelocity = Math.Max(iLapModel.MaximumVelocity, (double)velocity);

			DataNowAndThen elapsedTime = DataNowAndThenFromChannels(iLapModel, i, VBoxChannel.UtcTime);
			DataNowAndThen distance = DataNowAndThenFromChannels(iLapModel, i, this.distanceChannel);

			// Only the first trigger-type split crossed between the two samples is used.
			SplitResult? nextSplit = Melmevo.LapTiming.LapTiming.VirtualGate(minSpeed, maxDt, (TimeSeconds)elapsedTime.Now, velocity, latitude, longitude, elapsedTime, distance)?.FirstOrDefault(si => si.Split.Type == SplitType.Trigger);

			if (nextSplit is not null)
			{
				int sectorIndex = FindSectorIndexOfSplitResult(nextSplit, splitPoints);

				// Sector indices must rise, so a gate at or below the last assigned index is
				// ignored, such as gate 0 crossed again after gate 1. Each gate therefore counts
				// once per lap.
				if (assignedSplitIndex < sectorIndex)
				{
					assignedSplitIndex = sectorIndex;
					lastInterpolatedTime = CalculateSectorTimeFromTimePoint(iLapModel, sectorIndex, nextSplit, lastInterpolatedTime, i);
				}
			}
		}

		// If this is an unfinished lap, don't add the partial info making the final
		// sector appear smaller than it really is and making it harder to spot the fastest unfinished lap
		if (!iLapModel.IsUnfinishedLap)
		{
			// A finished lap's last sector runs from the final crossing to the lap duration. E.g.
			// duration 95 with start-to-sector 30 and 55 adds 95 and a last sector of 40; with no
			// crossings, the single sector is the whole duration.
			iLapModel.SectorTimesStartToSector.Add(iLapModel.Duration);
			double tempTime = iLapModel.Duration - (iLapModel.SectorTimesStartToSector.Count == 1 ? 0 : iLapModel.SectorTimesStartToSector[^2]);

			while (tempTime < 0)
			{
				tempTime += SecondsInDay;
			}

			iLapModel.SectorTimesSectorToSector.Add(tempTime);
		}

		SetSectorChannel(iLapModel);
	}

	/// <summary>
	/// Pairs a channel's value at sampleIndex with the previous sample's value, so sampleIndex must
	/// be at least 1.
	/// </summary>
	private static DataNowAndThen DataNowAndThenFromChannels(ILapModel iLapModel, int sampleIndex, VBoxChannel channel) => new(iLapModel.SampleModels[sampleIndex].GetChannelValue(channel), iLapModel.SampleModels[sampleIndex - 1].GetChannelValue(channel));

	private static DataNowAndThen DataNowAndThenFromChannels(ILapModel iLapModel, int sampleIndex, string channelName) => new(iLapModel.SampleModels[sampleIndex].GetChannelValue(channelName), iLapModel.SampleModels[sampleIndex - 1].GetChannelValue(channelName));
}
