/*
 * Resolves lap keys to session and lap models or view models and picks the reference lap. Plain
 * keys match a session id, keys ending in "|All" match a whole-session lap, and keys ending in
 * "|Multi" match the shared ideal lap. Circuit note label positions are copied between the loaded
 * sessions so that a pinned label appears in each one. The video helpers run in a fixed order on
 * one parsed data file, passed by ref so each step sees the previous step's edits, and then build
 * one sync value per video file index.
 */
using Melmevo.DataTypes;
using System.Globalization;
using System.IO.Abstractions;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.FileRoutines;
using Melmevo.Maths;
using Melmevo.MapsLibrary;

namespace CircuitToolsV3.Implementations.Services;

public partial class SessionService : ServiceBase, ISessionService
{
	/// <summary>
	/// Keys not ending in "|Multi" try three matches in order: exact session id, then session id
	/// after trimming "|All" (so "S1|All" finds session "S1"), then the whole-session lap key.
	/// "|Multi" keys match only on the whole-session key.
	/// </summary>
	public ISessionModel GetSessionModelForLapKey(string lapKey)
	{
		if (!lapKey.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
		{
			return ame.SessionModels.FirstOrDefault((ISessionModel m) => m.SessionId == lapKey) ?? ame.SessionModels.FirstOrDefault((ISessionModel m) => m.SessionId == lapKey.TrimToken("|All")) ?? ame.SessionModels.FirstOrDefault((ISessionModel m) => m.WholeSessionModel?.Key == lapKey);
		}
		return ame.SessionModels.FirstOrDefault((ISessionModel m) => m.WholeSessionModel?.Key == lapKey);
	}

	public ISessionViewModel GetSessionViewModelForLapKey(string lapKey)
	{
		if (!lapKey.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
		{
			return amf.SessionViewModels.FirstOrDefault((ISessionViewModel m) => m.SessionId == lapKey) ?? amf.SessionViewModels.FirstOrDefault((ISessionViewModel m) => m.SessionId == lapKey.TrimToken("|All")) ?? amf.SessionViewModels.FirstOrDefault((ISessionViewModel m) => m.WholeSessionViewModel.Key == lapKey);
		}
		return amf.SessionViewModels.FirstOrDefault((ISessionViewModel m) => m.WholeSessionViewModel.Key == lapKey);
	}

	/// <summary>
	/// Unlike the other lookups, a "|Multi" key edits the shared ideal lap in place, setting
	/// LapNumber to -2 and Key to the given key. The session in the result can then be null while
	/// the lap is not.
	/// </summary>
	public (ISessionModel sessionModel, ILapModel lapModel) GetSessionModelAndLapModelMatchingKey(string lapKey)
	{
		if (!ame.SessionModels.Any())
		{
			return (sessionModel: null, lapModel: null);
		}
		if (lapKey.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
		{
			string text = lapKey.TrimToken("|Multi");
			// The session is matched on its whole-session key, rebuilt by swapping "|Multi" for
			// "|All".
			ISessionModel item = ame.SessionModels.FirstOrDefault((ISessionModel model) => model.WholeSessionModel?.Key == text + "|All");
			ILapModel lapModel = ame.IdealLapModel;
			if (lapModel != null)
			{
				lapModel.LapNumber = -2;
				lapModel.Key = lapKey;
			}
			if (lapModel != null)
			{
				return (sessionModel: item, lapModel: lapModel);
			}
			return (sessionModel: null, lapModel: null);
		}
		ISessionModel sessionModel = ame.SessionModels.FirstOrDefault((ISessionModel model) => model.SessionId == lapKey) ?? ame.SessionModels.FirstOrDefault((ISessionModel model) => model.SessionId == lapKey.TrimToken("|All")) ?? ame.SessionModels.FirstOrDefault((ISessionModel model) => model.WholeSessionModel?.Key == lapKey);
		// If no session matches, the key may still name the shared ideal lap, which is returned
		// without a session.
		if (sessionModel == null)
		{
			ILapModel idealLapModel = ame.IdealLapModel;
			if (idealLapModel != null && string.Equals(idealLapModel.Key, lapKey))
			{
				return (sessionModel: null, lapModel: ame.IdealLapModel);
			}
		}
		if (sessionModel == null)
		{
			return (sessionModel: null, lapModel: null);
		}
		// Laps are searched in this order: the session's own laps, then its ideal lap, then its
		// whole-session lap. The first key match wins.
		ILapModel lapModel2 = sessionModel.LapModels.FirstOrDefault((ILapModel m) => m.Key == lapKey);
		if (lapModel2 == null && sessionModel.IdealLapModel != null && string.Equals(sessionModel.IdealLapModel.Key, lapKey))
		{
			lapModel2 = sessionModel.IdealLapModel;
		}
		if (lapModel2 == null && sessionModel.WholeSessionModel != null && string.Equals(sessionModel.WholeSessionModel.Key, lapKey))
		{
			lapModel2 = sessionModel.WholeSessionModel;
		}
		if (lapModel2 != null)
		{
			return (sessionModel: sessionModel, lapModel: lapModel2);
		}
		return (sessionModel: null, lapModel: null);
	}

	public (ISessionViewModel sessionVm, ILapViewModel lapVm) GetSessionViewModelAndLapViewModelMatchingKey(string key)
	{
		ISessionViewModel sessionViewModel = amf.SessionViewModels.FirstOrDefault((ISessionViewModel m) => m.Key == key) ?? amf.SessionViewModels.FirstOrDefault((ISessionViewModel m) => m.SessionId == key);
		if (sessionViewModel == null)
		{
			return (sessionVm: null, lapVm: null);
		}
		// Any lap key that misses still returns the matched session's ideal lap view model
		// whenever that session has one.
		ILapViewModel lapViewModel = sessionViewModel.LapViewModels.FirstOrDefault((ILapViewModel m) => m.Key == key) ?? sessionViewModel.IdealLapViewModel;
		if (lapViewModel != null)
		{
			return (sessionVm: sessionViewModel, lapVm: lapViewModel);
		}
		return (sessionVm: null, lapVm: null);
	}

	public ILapModel GetLapModel(string key)
	{
		if (string.IsNullOrEmpty(key))
		{
			return null;
		}
		// The key must start with some loaded session id, using String.StartsWith with a string
		// argument, which compares by the current culture. With no sessions loaded, every key
		// gives null.
		if (!ame.SessionModels.Select((ISessionModel sessionModel) => sessionModel.SessionId).Any(key.StartsWith))
		{
			return null;
		}
		if (key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
		{
			return ame.IdealLapModel;
		}
		if (key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase))
		{
			return ame.SessionModels.FirstOrDefault((ISessionModel sessionModel) => sessionModel.SessionId == key.TrimToken("|All"))?.WholeSessionModel;
		}
		// Ordinary lap keys are searched across all sessions' laps, in session order.
		return ame.SessionModels.SelectMany((ISessionModel sessionModel) => sessionModel.LapModels).FirstOrDefault((ILapModel lapModel) => lapModel.Key == key);
	}

	/// <summary>
	/// Matches on LapKey rather than Key and skips the session-id prefix check that GetLapModel
	/// makes. "|Ideal" keys search only each session's ideal lap; OfType drops sessions without
	/// one.
	/// </summary>
	public ILapViewModel GetLapViewModel(string key)
	{
		if (key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
		{
			return amf.IdealLapViewModel;
		}
		if (key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase))
		{
			return amf.SessionViewModels.FirstOrDefault((ISessionViewModel sessionViewModel) => sessionViewModel.SessionId == key.TrimToken("|All"))?.WholeSessionViewModel;
		}
		if (key.EndsWithToken("|Ideal", StringComparison.InvariantCultureIgnoreCase))
		{
			return amf.SessionViewModels.Select((ISessionViewModel sessionViewModel) => sessionViewModel.IdealLapViewModel).OfType<ILapViewModel>().FirstOrDefault((ILapViewModel lapViewModel) => lapViewModel.LapKey == key);
		}
		return amf.SessionViewModels.SelectMany((ISessionViewModel sessionViewModel) => sessionViewModel.LapViewModels).FirstOrDefault((ILapViewModel lapViewModel) => lapViewModel.LapKey == key);
	}

	public (ILapModel lapModel, ILapViewModel lapViewModel) GetLapModelAndLapViewModelMatchingKey(string key)
	{
		// The two lookups are independent, so either half of the result can be null on its own.
		return (lapModel: GetLapModel(key), lapViewModel: GetLapViewModel(key));
	}

	public (ILapModel? lapModel, ILapViewModel? lapViewModel) GetReferenceLapModelAndViewModel()
	{
		if (!amf.SessionViewModels.Any())
		{
			return (lapModel: null, lapViewModel: null);
		}
		// In All mode the reference session's whole-session pair wins. If there is none, the
		// search falls through to laps flagged IsReferenceLap.
		if (amd.SessionMode == SessionMode.All)
		{
			(ILapModel, ILapViewModel)? wholeSessionModelAndViewModel = GetReferenceSessionModel()?.GetWholeSessionModelAndViewModel();
			if (wholeSessionModelAndViewModel.HasValue)
			{
				return (lapModel: wholeSessionModelAndViewModel.Value.Item1, lapViewModel: wholeSessionModelAndViewModel.Value.Item2);
			}
		}
		ILapViewModel lapViewModel = amf.SessionViewModels.SelectMany((ISessionViewModel s) => s.LapViewModels).FirstOrDefault((ILapViewModel l) => l?.IsReferenceLap ?? false);
		if (lapViewModel == null)
		{
			if (!(amf.ReferenceLapViewModel?.IsReferenceLap ?? false))
			{
				return (lapModel: null, lapViewModel: null);
			}
			lapViewModel = amf.ReferenceLapViewModel;
		}
		// The model is found from the view model's key, so it can be null while the view model is
		// set.
		return (lapModel: GetSessionModelAndLapModelMatchingKey(lapViewModel.Key).Item2, lapViewModel);
	}

	/// <summary>
	/// Runs in two passes. The first fills this session's unpinned notes from other sessions. The
	/// second pushes every pinned note, borrowed ones included, onto same-id notes in the other
	/// sessions. Running the fill first is what lets a borrowed anchor spread further.
	/// </summary>
	public void PropagateCircuitNoteLabelOverrides(ISessionModel sessionModel)
	{
		if (sessionModel.CircuitNotes == null || (sessionModel.CircuitNotes.Count <= 0 && ame.SessionModels.Count == 0))
		{
			return;
		}
		for (int num = 0; num < sessionModel.CircuitNotes.Count; num++)
		{
			CircuitNote circuitNote = sessionModel.CircuitNotes[num];
			if (circuitNote.LabelLat.HasValue && circuitNote.LabelLon.HasValue)
			{
				continue;
			}
			(double, double)? anchor = LookupLabelAnchorAcrossSessions(circuitNote.Id, sessionModel);
			if (anchor.HasValue)
			{
				// The note is replaced by a copy made with a with expression, not changed in
				// place.
				sessionModel.CircuitNotes[num] = circuitNote with
				{
					LabelLat = anchor.Value.Item1,
					LabelLon = anchor.Value.Item2
				};
			}
		}
		foreach (CircuitNote circuitNote2 in sessionModel.CircuitNotes)
		{
			if (circuitNote2.LabelLat.HasValue && circuitNote2.LabelLon.HasValue)
			{
				foreach (ISessionModel sessionModel2 in ame.SessionModels)
				{
					if (sessionModel2 != sessionModel)
					{
						ApplyPinAnchor(sessionModel2, circuitNote2.Id, circuitNote2.LabelLat.Value, circuitNote2.LabelLon.Value);
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns the first other session, in load order, whose note with this id has both
	/// coordinates. Sessions are compared by reference, and a null or empty id gives null.
	/// </summary>
	private (double lat, double lon)? LookupLabelAnchorAcrossSessions(string noteId, ISessionModel excluding)
	{
		if (string.IsNullOrEmpty(noteId))
		{
			return null;
		}
		foreach (ISessionModel sessionModel in ame.SessionModels)
		{
			if (sessionModel != excluding && sessionModel.CircuitNotes != null)
			{
				CircuitNote circuitNote = sessionModel.CircuitNotes.FirstOrDefault((CircuitNote n) => n.Id == noteId);
				if (circuitNote != null && circuitNote.LabelLat.HasValue && circuitNote.LabelLon.HasValue)
				{
					return (lat: circuitNote.LabelLat.Value, lon: circuitNote.LabelLon.Value);
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Only the first note with a matching id is touched, and a label that is already pinned is
	/// never overwritten. A null list becomes an empty one, so nothing is applied to it.
	/// </summary>
	private static void ApplyPinAnchor(ISessionModel target, string noteId, double labelLat, double labelLon)
	{
		if (target.CircuitNotes == null)
		{
			target.CircuitNotes = new List<CircuitNote>();
		}
		for (int num = 0; num < target.CircuitNotes.Count; num++)
		{
			CircuitNote circuitNote = target.CircuitNotes[num];
			if (!string.Equals(circuitNote.Id, noteId, StringComparison.Ordinal))
			{
				continue;
			}
			if (!circuitNote.LabelLat.HasValue || !circuitNote.LabelLon.HasValue)
			{
				target.CircuitNotes[num] = circuitNote with
				{
					LabelLat = labelLat,
					LabelLon = labelLon
				};
			}
			break;
		}
	}

	private static List<double> GetElapsedTimeSecondsFromAviFrames(ref MelmevoDataFile.ParsedData iParsedData)
	{
		// Returns an empty list when there are no video records, no logged lines or no elapsed
		// times.
		if (iParsedData.Data.AviFiles == null || iParsedData.Details.LineCount <= 0 || iParsedData.CalculatedData.ElapsedTimeSeconds == null || iParsedData.CalculatedData.ElapsedTimeSeconds.Count == 0)
		{
			return new List<double>();
		}
		// The order matters. Spikes are marked -1 before the sync shift, which skips negative
		// values, so the markers survive. The mapper then sees the filtered data before the
		// per-file values are built.
		SetZeroBasedAviZap(ref iParsedData);
		FilterSpikeZaps(ref iParsedData);
		FilterSyncZapWhenCommentsMentionSync(ref iParsedData);
		new HdLiteMetadataMapper(new FileSystem()).ApplyCanSignalMetadata(ref iParsedData);
		return GetChannelData(ref iParsedData);
	}

	/// <summary>
	/// Builds one slot per file index up to the largest index; slot 0 stays 0, as indices start at
	/// 1 after the shift step. Each slot holds the sync time of the first row with that index, minus
	/// a base that starts as the first sync time. A missing index gives 0 and clears the base to 0,
	/// so later slots hold raw sync times.
	/// </summary>
	private static List<double> GetChannelData(ref MelmevoDataFile.ParsedData iParsedData)
	{
		Melmevo.DataSource.AviData aviData = iParsedData.Data.AviFiles.SyncTime.First();
		double num = aviData.ToDouble(CultureInfo.InvariantCulture);
		Melmevo.DataSource.AviData aviData2 = iParsedData.Data.AviFiles.FileIndex.Max();
		double[] array = new double[(int)aviData2 + 1];
		for (int i = 1; i <= (int)aviData2; i++)
		{
			int num2 = iParsedData.Data.AviFiles.FileIndex.FindIndex((Melmevo.DataSource.AviData x) => (int)x == i);
			if (num2 < 0)
			{
				array[i] = 0.0;
				num = 0.0;
			}
			else
			{
				array[i] = (int)iParsedData.Data.AviFiles.SyncTime[num2] - num;
			}
		}
		return array.ToList();
	}

	/// <summary>
	/// Shifts all file indices so the smallest becomes 1, keeping the gaps between them. For
	/// example, indices 3, 3, 4 get an offset of -2 and become 1, 1, 2.
	/// </summary>
	private static void SetZeroBasedAviZap(ref MelmevoDataFile.ParsedData iParsedData)
	{
		Melmevo.DataSource.AviData aviData = iParsedData.Data.AviFiles.FileIndex.Min();
		if ((int)aviData == 1)
		{
			return;
		}
		int num = 1 - (int)aviData;
		int count = iParsedData.Data.AviFiles.FileIndex.Count;
		for (int i = 0; i < count; i++)
		{
			Melmevo.DataSource.AviData aviData2 = iParsedData.Data.AviFiles.FileIndex[i];
			iParsedData.Data.AviFiles.FileIndex[i] = (Melmevo.DataSource.AviData)((int)aviData2 + num);
		}
	}

	private static void FilterSpikeZaps(ref MelmevoDataFile.ParsedData iParsedData)
	{
		// The window covers the first five seconds of rows, with the log rate floored at 10 Hz. At
		// 20 Hz that is 100 rows, capped at the list length.
		int logRateHz = (int)Math.Max(iParsedData.Details.LogRateHz, 10.0);
		int num2 = Math.Min(5 * logRateHz, iParsedData.Data.AviFiles.SyncTime.Count);
		(Melmevo.DataSource.AviData aviData, int item) tuple = iParsedData.Data.AviFiles.SyncTime.Take(num2).Select((Melmevo.DataSource.AviData value, int index) => (value: value, index: index)).OrderBy(x => x).FirstOrDefault();
		Melmevo.DataSource.AviData item2 = tuple.Item1;
		int item3 = tuple.Item2;
		// Rows before that minimum are marked -1. For example, values 500, 480, 10 in the window
		// put the minimum at row 2, so rows 0 and 1 become -1.
		for (int i = 0; i < item3; i++)
		{
			if ((int)iParsedData.Data.AviFiles.SyncTime[i] > (int)item2)
			{
				iParsedData.Data.AviFiles.SyncTime[i] = new Melmevo.DataSource.AviData(-1);
			}
		}
	}

	private static void FilterSyncZapWhenCommentsMentionSync(ref MelmevoDataFile.ParsedData iParsedData)
	{
		// The shift applies only when a comment line contains "audio sync" or "sync zap", ignoring
		// case.
		if (!iParsedData.Details.Comments.Lines.Any((string line) => line.ToLower().Contains("audio sync", StringComparison.InvariantCultureIgnoreCase) || line.ToLower().Contains("sync zap", StringComparison.InvariantCultureIgnoreCase)))
		{
			return;
		}
		for (int num = 0; num < iParsedData.Data.AviFiles.SyncTime.Count; num++)
		{
			Melmevo.DataSource.AviData aviData = iParsedData.Data.AviFiles.SyncTime[num];
			if ((int)aviData >= 0)
			{
				// Each non-negative sync time drops by 350 and is floored at 0. For example, 1000
				// becomes 650 and 200 becomes 0, while -1 markers are left alone.
				int value = (int)aviData - 350;
				value = Math.Max(0, value);
				iParsedData.Data.AviFiles.SyncTime[num] = new Melmevo.DataSource.AviData(value);
			}
		}
	}
}
