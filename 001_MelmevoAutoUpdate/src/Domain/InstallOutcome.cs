using System.Collections.Generic;
using System.Linq;

namespace Melmevo.AutoUpdate.Domain;

/// <summary>
/// Aggregated outcome for installing a whole plan.
/// </summary>
/// <param name="Results">Per-package outcomes in installation order.</param>
public sealed record InstallOutcome(IReadOnlyList<HandlerOutcome> Results)
{
    /// <summary>True when every package succeeded.</summary>
    public bool AllSucceeded => Results.All(r => r.Success);

    /// <summary>True when any package requires an application restart.</summary>
    public bool RequiresRestart => Results.Any(r => r.RequiresRestart);

    /// <summary>Failures only.</summary>
    public IEnumerable<HandlerOutcome> Failures => Results.Where(r => !r.Success);
}
