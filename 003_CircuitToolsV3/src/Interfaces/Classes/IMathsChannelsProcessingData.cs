/*
 * Holds the running state for computing maths channels. It keeps the previous, accumulation and
 * integration samples, with lists naming which channels use each. It also holds the current Utc,
 * raw values keyed by name and an initialised flag, with Reset to start again.
 */
#region Using Directives

using System.Collections.Generic;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;

#endregion

namespace CircuitToolsV3.Interfaces.Classes
{
	public interface IMathsChannelsProcessingData
	{
		ISampleModel AccumulationSampleModel { get; set; }
		ISampleModel IntegrationSampleModel { get; set; }
		List<MelmevoChannel> ChannelsForProcessing { get; set; }
		ISampleModel PreviousSampleModel { get; set; }
		List<string> UsesPreviousSample { get; set; }
		List<string> UsesAccumulationSample { get; set; }
		List<string> UsesIntegrationSample { get; set; }
		double Utc { get; set; }
		Dictionary<string, double> RawValues { get; set; }
		bool IsInitialised { get; set; }
		void Reset();
	}
}
