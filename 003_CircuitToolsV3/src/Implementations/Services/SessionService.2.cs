/*
 * Supplies the session layer's choices of reference session, display colours and circuit
 * compatibility. The reference session is the first entry of the pace-ordered session list. A
 * session's colour is picked from a shared pool by the session's index and wraps round when the
 * pool runs out. Sector colours are built for every sector slot, either from the active palette or
 * as one highlighted sector against a backup colour, and are handed to the graph view model.
 * Compatibility compares the names of loaded circuits with those found for an incoming session and
 * fills a failure message when none match.
 */
namespace CircuitToolsV3.Implementations.Services;

public partial class SessionService : ServiceBase, ISessionService
{
    /// <summary>
    /// Get the session model of the session that is the reference session, ie, the fastest.
    /// </summary>
    /// <returns></returns>
    public ISessionModel GetReferenceSessionModel()
        => GetSessionModelsOrderedByPace().FirstOrDefault();

    /// <summary>
    /// Assign a colour from the colour pool based on the index of the session.
    /// This way, no one colour is prioritised, and when all colours have been used, cycle through the pool again.
    /// </summary>
    /// <param name="iSessionModel"></param>
    /// <returns></returns>
    public Color GetSessionDisplayColour(ISessionModel iSessionModel)
    {
        // The pool is shared with the sector palettes, so session colours and default sector
        // colours come from the same list.
        string[] colours = GetColourPool();
        int sessionColourIndex = GetSessionColourIndex(iSessionModel);
        // The modulo wraps the index round the pool: with 8 pool entries, session index 10 takes
        // entry 2, so sessions repeat the pool in order.
        string hex = colours[sessionColourIndex % colours.Length];
        // ColorConverter parses colour strings and throws on text it cannot read, so every pool
        // entry must be a valid colour string.
        return (Color)ColorConverter.ConvertFromString(hex);
    }

    /// <summary>
    /// Assign colours to sectors.
    /// </summary>
    /// <param name="selectedSector"></param>
    public void AssignColoursToSectors(int? selectedSector = null)
    {
        int sectorCount;
        // Multi-driver mode sizes the array from the session with the most sector end indices; Max
        // throws on an empty sequence, so this branch needs at least one loaded session.
        // Single-driver mode uses the reference lap, falling back to the selected session's first
        // lap.
        if (amd.SessionMode == SessionMode.MultiDriver)
        {
            sectorCount = ame.SessionModels.Select(i => i.SectorEndIndices.Count).Max() + 2; // plus 2 to provide allowance for fastest lap's last sector, and lap highlighting
        }
        else
        {
            ILapModel? referenceLapModel = GetReferenceLapModelAndViewModel().iLapModel ?? GetSelectedSession()?.LapModels.FirstOrDefault();
            sectorCount = referenceLapModel?.SectorTimesSectorToSector.Count ?? 0;
        }
        // With no sectors there is nothing to colour, and the graph keeps whatever colours it
        // already had.
        if (sectorCount == 0)
        {
            return;
        }

        string[] htmlHexColours;
        // These defaults apply to every palette except where a case overrides them, and they are
        // used only when a sector is selected.
        string highlightedColour = "#265787", backupColour = "#FFFFFF";

        switch (amd.SectorColourPalette)
        {
            case SectorColourPalette.AlternatingLight:
                htmlHexColours = ["#C2D6E5", "#8096B3"];
                highlightedColour = "#B1C9E8";
                break;
            case SectorColourPalette.AlternatingDark:
                htmlHexColours = ["#333333", "#7D7D7D"];
                backupColour = "#000000";
                break;
            case SectorColourPalette.Vibrant:
                // Vibrant uses the session pool in reverse order, so its sector sequence starts
                // from the pool's last entry.
                htmlHexColours = GetColourPool().Reverse().ToArray();
                break;
            case SectorColourPalette.HighContrast:
                htmlHexColours = ["#000000", "#FFFFFF"];
                break;
            default:
                htmlHexColours = GetColourPool();
                break;
        }

        Color[] colours = new Color[sectorCount];
        for (int i = 0; i < sectorCount; i++)
        {
            // selectedSector is one-based: selecting sector 2 highlights slot 1 and gives every
            // other slot the backup colour. Without a selection, slot i takes palette entry i mod
            // palette length, so two alternating colours over 5 sectors give A, B, A, B, A.
            colours[i] = selectedSector is not null
                ? (Color)ColorConverter.ConvertFromString(selectedSector.Value - 1 == i ? highlightedColour : backupColour)
                : (Color)ColorConverter.ConvertFromString(htmlHexColours[i % htmlHexColours.Length]);
        }

        var iGraphViewModel = IServiceHelper.GetService<IGraphViewModel>();
        // A new collection replaces the old one, so the graph view model receives a fresh
        // assignment rather than per-item changes.
        iGraphViewModel.SectorColours = new ObservableCollection<Color>(colours);
    }

    /// <summary>
    /// Determine if the session is compatible with the existing circuits.
    /// </summary>
    /// <param name="sessionDisplayName"></param>
    /// <param name="sessionCircuitModels"></param>
    /// <param name="iFailureMessage"></param>
    /// <returns></returns>
    public bool SessionCompatibleWithExisting(string sessionDisplayName, List<ICircuitModel> sessionCircuitModels, out IFailureMessage iFailureMessage)
    {
        // The message object is resolved up front, so callers always receive one, but it is
        // populated only on failure.
        iFailureMessage = IServiceHelper.GetService<IFailureMessage>();

        // When no session is loaded, any set of circuits is accepted.
        if (ame.SessionModels.Count == 0)
        {
            return true;
        }

        List<string> circuitsFromExistingSessions = ame.CircuitModels.Select(i => i.Name).Distinct().ToList();
        // Sessions loaded without a recognised circuit are represented by the not-recognised text,
        // so a new session then matches only if its own list also carries that text.
        if (circuitsFromExistingSessions.Count == 0)
        {
            circuitsFromExistingSessions.Add(Properties.Resources.NotRecognized);
        }

        List<string> circuitsFromNewSessions = sessionCircuitModels.Select(i => i.Name).ToList();
        // One shared name is enough: existing [A] with new [A, B] is compatible, while existing
        // [A] with new [B] is not.
        bool compatible = circuitsFromExistingSessions.Intersect(circuitsFromNewSessions).Any();

        if (compatible == false)
        {
            iFailureMessage.Populate(sessionDisplayName, string.Join(Environment.NewLine, circuitsFromExistingSessions), string.Join(Environment.NewLine, circuitsFromNewSessions), FailureType.NotCompatibleWithExisting);
        }

        return compatible;
    }
}
