/*
 * Gathers scanner results in mutable form, then Build turns them into an InstalledSet once every
 * scanner has run.
 */
namespace Melmevo.AutoUpdate.Inventory;

using Domain;

/// <summary>
/// Scratch state that scanners contribute into, then folded by
/// <see cref="Build"/> into one immutable <see cref="InstalledSet"/>.
/// </summary>
public sealed class InventoryBuilder
{
    /// <summary>
    /// Gets the installed plugins contributed so far.
    /// </summary>
    public List<InstalledPlugin> Plugins { get; } = [];

    /// <summary>
    /// Gets or sets the installed application version contributed by the application scanner.
    /// </summary>
    public Version? Application { get; set; }

    /// <summary>
    /// Folds the contributions into an immutable <see cref="InstalledSet"/>.
    /// </summary>
    public InstalledSet Build()
    {
        // Without an application version, nothing can be planned, so the error is raised here
        // rather than an incomplete set being returned.
        if (Application is null)
        {
            throw new InvalidOperationException(
                "No inventory scanner provided an application version. Register at least one scanner that sets InventoryBuilder.Application.");
        }

        // ToArray takes a snapshot, so adding plugins after Build does not change the returned
        // set. Duplicate plugins are not merged.
        return new InstalledSet(Application, Plugins.ToArray());
    }
}
