using System;
using System.Collections.Generic;

namespace Melmevo.AutoUpdate.Domain;

/// <summary>
/// Snapshot of everything currently installed for a product.
/// </summary>
/// <param name="Application">Installed application version.</param>
/// <param name="Plugins">Plugins currently installed.</param>
public sealed record InstalledSet(Version Application, IReadOnlyList<InstalledPlugin> Plugins)
{
    /// <summary>Empty installed set with a known application version.</summary>
    public static InstalledSet Empty(Version application) =>
        new InstalledSet(application, Array.Empty<InstalledPlugin>());
}
