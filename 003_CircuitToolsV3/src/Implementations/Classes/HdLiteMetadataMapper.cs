/*
 * Replaces placeholder CAN channel names in parsed logger data with signal names and units from
 * the matching HdLite configuration file. ApplyCanSignalMetadata acts only when the comments
 * mention HdLite and some channels are named like ch1. It then resolves the configuration path and
 * loads the non-multiplexor signals through GetHdLiteMetadataFromRlc. Finally it renames the
 * placeholders in place, by position.
 */
using CircuitToolsV3.Properties;
using System.IO.Abstractions;
using VBoxHdLite.DataAccess;
using VBoxHdLite.EepromModelConverter.Metadata;

namespace CircuitToolsV3.Implementations.Classes;

public class HdLiteMetadataMapper
{
    private readonly IFileSystem _filesystem;
    
    public HdLiteMetadataMapper(IFileSystem filesystem)
    {
        _filesystem = filesystem;
    }

    internal void ApplyCanSignalMetadata(ref Melmevo.FileRoutines.MelmevoDataFile.ParsedData parsedData)
    {
        // 1. DETECTION: Do the file comments mention HdLite?
        if (parsedData.Details.Comments.Lines.Count(l => l.Contains(Internal.HdLite)) == 0)
        {
            return;
        }

        // 2. IDENTIFY THE CANDIDATES
        var placeholderRegex = new System.Text.RegularExpressions.Regex(@"^ch[0-9]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // Names are lowercased before matching, so "CH3" qualifies while "ch", "ch3a" and "Speed"
        // do not. The order here follows the Can collection, and that order fixes the pairing
        // below.
        var chsToReplace = parsedData.Data.Can.Where(x => placeholderRegex.IsMatch(x.Name.ToLowerInvariant())).ToList();

        // If the comments mentioned HDLite, but there were no 'ch#' placeholders, 
        // we stop here because all names are already correct.
        if (chsToReplace.Count == 0) return;

        // 3. FETCH THE SOURCE OF TRUTH
        var configFile = Melmevo.FileRoutines.MelmevoDataFile.GetConfigFileRequiredForParsing(parsedData.Details.TheFile.FullName);
        if (string.IsNullOrWhiteSpace(configFile)) return;

        // 4. LOAD AND CONVERT
        var hdChannels = GetHdLiteMetadataFromRlc(configFile)
            .Where(x => !x.IsMultiplexor)
            .ToList();

        // 5. THE MAPPING: 1-to-1
        for (int i = 0; i < chsToReplace.Count && i < hdChannels.Count; i++)
        {
            if (!string.IsNullOrWhiteSpace(hdChannels[i].Name))
            {
                // This effectively replaces 'ch1' with 'Gear'
                chsToReplace[i].Name = hdChannels[i].Name!;
                chsToReplace[i].Units = hdChannels[i].Units!;
            }
        }
    }

    /// <summary>
    /// Reads through the injected IFileSystem. It returns an empty list when the file is absent or
    /// the loader returns null, and the caller then changes nothing.
    /// </summary>
    private List<VBoxHdLite.CoreDomain.Model.CAN.StandaloneSignalMetadata> GetHdLiteMetadataFromRlc(string rlcFile)
    {
        if (!_filesystem.File.Exists(rlcFile))
        {
            return [];
        }

        IDataAccessProvider dataAccessProvider = new VBoxHdLite.DataAccess.DataAccessProvider(_filesystem);
        RootEeprom? eepromData = dataAccessProvider.LoadFromFile(rlcFile);

        if (eepromData == null)
        {
            return [];
        }

        var standAloneSignalMetadatas = SoftwareMetadataConversion.GetStandAloneSignalMetadatas(eepromData.Value.SoftwareMetadata);

        return standAloneSignalMetadatas;
    }
}
