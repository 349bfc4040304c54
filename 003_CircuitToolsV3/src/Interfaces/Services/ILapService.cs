/*
 * Declares the lap-building contract for a session. It turns parsed logger data into lap models or
 * a single whole-session lap, times sectors against split points, and assembles an ideal lap from
 * the best sectors of the chosen laps.
 */
using System.Collections.Generic;
using Melmevo.DataSource;
using static Melmevo.FileRoutines.MelmevoDataFile;
using CircuitToolsV3.Interfaces.Models;

namespace CircuitToolsV3.Interfaces.Services {
	/// <summary>
	/// CreateLaps can fall back to CreateWholeSessionLapModel and reports this through its out
	/// flags. CreateIdealLap compares the sector-to-sector times that CalculateSectorTimes fills
	/// in. It returns a null lap when nothing could be built, together with the session and lap
	/// pair used for each sector.
	/// </summary>
	public interface ILapService {
		/// <summary>
		/// Creates one or more ILapModels in iSessionModel.LapModels
		/// depending on iSessionModel.Circuits and the incoming data
		/// </summary>
		/// <param name="iSessionModel">The SessionModel</param>
		/// <param name="parsedData">The ParsedData resolved by the DataFile manager</param>
		/// <param name="wholeSessionCreated">out parameter that indicates that a LapModel was created for the whole session</param>
		/// <param name="noValidGpsData">out parameters that indicates that the parsed data had valid GPS data or not </param>
		/// <param name="suppressFailureNotification">Do not report failures</param>
		void CreateLaps(ISessionModel iSessionModel, ParsedData parsedData, out bool wholeSessionCreated, out bool noValidGpsData, bool suppressFailureNotification = false);
		/// <summary>
		/// Create an Ideal LapModel and add to iSessionModel.LapModels,
		/// optionally using the the data in the specified session
		/// </summary>
		/// <param name="sourceSessionIndex">The index of the session to use for the ideal lap</param>
		/// <param name="customSessionsAndLaps">Sessions and lap sectors in the respective sector order as passed into this function (optional)</param>
		(ILapModel? iLapModel, List<(int sessionIndex, int lapIndex)> userSelectedSessionsAndLaps) CreateIdealLap(int? sourceSessionIndex = null, List<(int sessionIndex, int lapIndex)>? customSessionsAndLaps = null);
		/// <summary>
		/// Given an ILapModel's SampleModels containing GPS channels, work out
		/// sector times using the given SplitPoints
		/// </summary>
		/// <param name="iLapModel">The ILapModel to have sector times calculated</param>
		/// <param name="splitPoints">The SplitPoints to use when calculating the times</param>
		void CalculateSectorTimes(ILapModel iLapModel, List<SplitPoint> splitPoints);
		///<summary>
		///Given a ISessionModel have the Whole Session Model calculated
		///</summary>
		///<param name="iSessionModel">Whole Session Model</param>
		///<param name="parsedData">Parsed Data</param>
		///<param name="noValidGpsData">Has the data no valid GPS data</param>
		void CreateWholeSessionLapModel(ISessionModel iSessionModel, ParsedData parsedData, out bool noValidGpsData);
	}
}
