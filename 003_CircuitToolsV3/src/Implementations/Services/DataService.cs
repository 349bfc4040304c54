/*
 * Caches parsed .vbo data per file name. Get returns a cached entry when one exists; otherwise it
 * loads the file through the file service and checks that the required channels are present. Only
 * complete data is cached. On failure it fills a failure message and returns an empty ParsedData
 * that is not cached. Remove drops an entry so the next Get reloads it, and GetIndex reports a
 * key's position in the dictionary's key order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Models;
using System.IO;
using ParsedData = Melmevo.FileRoutines.MelmevoDataFile.ParsedData;

namespace CircuitToolsV3.Implementations.Services
{
    public class DataService : ServiceBase, IDataService
    {
        private readonly IFileService iFileService;

        public DataService(IFileService iFileService)
        {
            this.iFileService = iFileService;
            FileData = new Dictionary<string, ParsedData>();
        }

        private Dictionary<string, ParsedData> FileData { get; }

        public ParsedData Get(string filename, out IFailureMessage iFailureMessage)
        {
            // Fetched before the cache lookup so the out parameter is assigned on every path,
            // including cache hits.
            iFailureMessage = IServiceHelper.GetService<IFailureMessage>();

            if (FileData.TryGetValue(filename, out var parsedData))
            {
                return parsedData;
            }

            var iGeneralSettingsModel = IServiceHelper.GetService<IGeneralSettingsModel>();
            // In test mode a missing file is reported as not found without attempting a load.
            if (iGeneralSettingsModel.IsInTestMode && File.Exists(filename) == false)
            {
                iFailureMessage.Populate(filename, "File not found", FailureType.FileNotFound);
                return new ParsedData();
            }

            parsedData = iFileService.LoadVbo(filename);
            // The result is a newline-separated list of missing channel names, and it is empty
            // when all channels are present.
            var result = CheckChannels(parsedData);

            if (!string.IsNullOrEmpty(result))
            {
                iFailureMessage.Populate(filename, result, FailureType.ChannelsMissing);
                return new ParsedData();
            }

            // TryGetValue has already missed above, so Add does not meet a duplicate key here.
            FileData.Add(filename, parsedData);
            return parsedData;
        }

        private static string CheckChannels(ParsedData iParsedData)
        {
            var missingChannels = new System.Text.StringBuilder();
            // A null Data or CalculatedData makes each of its channels count as missing. For
            // example, absent satellites and height give "satellites", newline, "height", newline.
            missingChannels.Append(CheckChannel(iParsedData.Data?.UtcTime, "time"));
            missingChannels.Append(CheckChannel(iParsedData.Data?.Satellites, "satellites"));
            missingChannels.Append(CheckChannel(iParsedData.Data?.LatitudeMinutes, "latitude"));
            missingChannels.Append(CheckChannel(iParsedData.Data?.LongitudeMinutes, "longitude"));
            missingChannels.Append(CheckChannel(iParsedData.Data?.HeightMetres, "height"));
            missingChannels.Append(CheckChannel(iParsedData.Data?.SpeedKilometresPerHour, "velocity kmh"));
            missingChannels.Append(CheckChannel(iParsedData.CalculatedData?.ElapsedTimeSeconds, "Elapsed time"));
            return missingChannels.ToString();
        }

        private static string CheckChannel<T>(IReadOnlyCollection<T> list, string channelName)
        {
            if (list != null && list.Any())
            {
                return string.Empty;
            }

            return channelName + Environment.NewLine;
        }

        public void Remove(string filename)
        {
            this.FileData.Remove(filename);
        }

        public int GetIndex(string keyValue)
        {
            // Follows the dictionary's enumeration order and returns -1 for an unknown key; the
            // keys are copied to a list on each call.
            return FileData.Keys.ToList().IndexOf(keyValue);
        }

    }
}
