using System;

namespace Melmevo.AutoUpdate.Domain;

/// <summary>
/// Snapshot of a plugin currently installed on the machine.
/// </summary>
/// <param name="PluginId">Concrete plugin identifier.</param>
/// <param name="GroupId">Logical group identifier the plugin belongs to, or null when not grouped.</param>
/// <param name="Version">Installed plugin assembly version.</param>
public sealed record InstalledPlugin(string PluginId, string? GroupId, Version Version)
{
    /// <summary>
    /// True when the catalogue identifier refers to either the concrete plugin id or its group id.
    /// </summary>
    public bool MatchesCatalogueId(string catalogueId) =>
        string.Equals(PluginId, catalogueId, StringComparison.OrdinalIgnoreCase) ||
        (GroupId is not null && string.Equals(GroupId, catalogueId, StringComparison.OrdinalIgnoreCase));
}
