/*
 * Holds one lap: samples, sector times, alignment and delta channels, video file names and timing
 * values. Duration and Distance are computed lazily and cached, with NaN in the backing field
 * meaning not yet computed. Recalculate puts both back to NaN so the next read recomputes them
 * from the current sector times and samples. Assigning either property directly replaces the
 * cached value, and that value is kept until Recalculate runs.
 */
using System.Diagnostics;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Models;

namespace CircuitToolsV3.Implementations.Models;

[DebuggerDisplay("Lap {LapNumber} {Duration} {SectorTimesSectorToSector} {Id}")]
public class LapModel : ILapModel
{
	/// <summary>
	/// Internal use only, allows us to distinguish <see cref="LapModel"/>s internally even if they are displayed with the same name.
	/// </summary>
	internal readonly string Id = Guid.NewGuid().ToString("N");

	public string Key { get; set; } = string.Empty;

	public int LapNumber { get; set; }

	public int[] SectorIndices { get; set; } = [];

	public bool IsAligned { get; set; }

	public List<ISampleModel> SampleModels { get; } = [];

	public List<ISampleModel> AlignmentSampleModels { get; } = [];

	private double durationBackingField = double.NaN;
	private double distanceBackingField = double.NaN;

	public double Duration
	{
		get
		{
			if (double.IsNaN(durationBackingField))
			{
				// Working out Duration also resets StartElapsed to 0 and EndElapsed to the total.
				// For example, sectors 30.1, 41.2 and 28.7 give 100.0 for both Duration and
				// EndElapsed, and an empty list gives 0. A Duration assigned directly leaves
				// StartElapsed and EndElapsed untouched.
				durationBackingField = SectorTimesSectorToSector.Sum();
				StartElapsed = 0;
				EndElapsed = durationBackingField;
			}
			
			return durationBackingField;
		}
		set => durationBackingField = value;
	}

	public double Distance
	{
		get
		{
			if (double.IsNaN(distanceBackingField))
			{
				// Distance is the last sample's distance channel minus the first's, looked up by
				// the localised channel name and rounded to 3 places with halves away from zero.
				// For example, 5012.4 − 12.1 gives 5000.3. With no samples, First and Last throw.
				string distanceChannelName = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;
				double lastDistance = SampleModels.Last().GetChannelValue(distanceChannelName);
				double firstDistance = SampleModels.First().GetChannelValue(distanceChannelName);
				distanceBackingField = Math.Round(lastDistance - firstDistance, 3, MidpointRounding.AwayFromZero);
			}
			return distanceBackingField;
		}
		set => distanceBackingField = value;
	}

	public double MaximumVelocity { get; set; }

	public double StartElapsed { get; set; }

	public double EndElapsed { get; set; }

	public bool IsUnfinishedLap { get; set; }

	public void Recalculate()
	{
		durationBackingField = double.NaN;
		distanceBackingField = double.NaN;
	}

	public void UpdateSampleModels()
	{
		SampleModels.Clear();
		// The range 2..^2 drops two samples from each end, so 100 alignment samples give indices 2
		// to 97, 96 samples in all, and fewer than 5 give none. A cached Distance is not cleared
		// here, so call Recalculate to base it on the new samples.
		SampleModels.AddRange(AlignmentSampleModels.Take(2..^2).ToList());
	}

	public ISessionModel Session { get; set; } = null!;

	public List<string> VideoFilenames { get; set; } = [];

	public List<double> SectorTimesSectorToSector { get; set; } = [];

	public List<double> SectorTimesStartToSector { get; set; } = [];

	public List<double> AlignmentChannel { get; set; } = [];

	public List<double> DeltaChannel { get; set; } = [];

	public int SampleRate { get; set; }

	public double SampleInterval { get; set; }
}
