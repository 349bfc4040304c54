namespace Melmevo.AutoUpdate.Catalogue;

/// <summary>A parsed catalogue: where it came from, the product entry and its plugins.</summary>
public sealed record CatalogueDocument(
    Uri Source,
    SoftwareEntry Software,
    IReadOnlyList<PluginEntry> Plugins);
