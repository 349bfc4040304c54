using System;
using System.IO;

namespace Melmevo.AutoUpdate.Domain;

/// <summary>
/// Identifies a product to update and the local places the pipeline operates against.
/// </summary>
/// <param name="Id">Stable product identifier.</param>
/// <param name="DisplayName">Human-readable product name.</param>
/// <param name="CatalogueUri">Location of the product's plugin catalogue document(s).</param>
/// <param name="InstallDirectory">Directory the product itself is installed into.</param>
/// <param name="PluginDirectory">Directory that plugins are installed into on this machine, or null when the product takes none.</param>
/// <param name="StateDirectory">Directory used for installation state.</param>
public sealed record ProductDefinition(
    string Id,
    string DisplayName,
    Uri CatalogueUri,
    DirectoryInfo InstallDirectory,
    DirectoryInfo? PluginDirectory,
    DirectoryInfo StateDirectory);
