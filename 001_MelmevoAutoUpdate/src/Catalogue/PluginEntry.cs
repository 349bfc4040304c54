namespace Melmevo.AutoUpdate.Catalogue;

/// <summary>A &lt;Plugin&gt; of the catalogue with its &lt;Settings&gt; children.</summary>
public sealed record PluginEntry(
    string Id,
    Version LatestVersion,
    string DownloadUrl,
    IReadOnlyList<string> PdfHelpPageIds,
    bool PluginNotInInstaller,
    IReadOnlyList<SettingsEntry> Settings);
