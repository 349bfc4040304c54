/*
 * The members VboAnalyser.cs declares through its interfaces. The analyser listens for requests to
 * open data files and writes a short analysis of each requested file to the log: its size and
 * date, or that it is missing, so a failed load can be traced to the file afterwards.
 */
using System.Globalization;
using System.IO;
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Classes;

internal partial class VboAnalyser
{
    public void Initialize()
    {
        Messenger.RegisterAll(this);
    }

    public void Receive(FileOpenRequestMessage message)
    {
        foreach (var filename in message.Value.Where(f => !string.IsNullOrEmpty(f)))
        {
            var file = new FileInfo(filename);
            var analysis = file.Exists
                ? string.Format(CultureInfo.InvariantCulture, "{0:N0} bytes, written {1:u}", file.Length, file.LastWriteTimeUtc)
                : "missing";
            RLLogger.GetLogger().LogShortMessage($"[VboAnalyser] {filename}: {analysis}{(message.FromInstanceService ? " (from another instance)" : string.Empty)}");
        }
    }
}
