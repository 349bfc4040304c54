namespace Melmevo.AutoUpdate.Catalogue;

/// <summary>A &lt;Settings&gt; file published with a plugin.</summary>
public sealed record SettingsEntry(
    string Id,
    Version LatestVersion,
    string Title,
    string DownloadUrl,
    bool DoNotOverwrite,
    int OrderBy);
