/*
 * Finds installed plugins by checking each loaded assembly for an UpdatablePluginAttribute. Each
 * marked assembly with a readable version adds one InstalledPlugin, using the plugin and group ids
 * from the attribute. By default it sees only assemblies already loaded into the current app
 * domain when the scan runs, so a plugin that has not been loaded yet is not reported.
 */
using System.Reflection;

namespace Melmevo.AutoUpdate.Inventory;

using Domain;

/// <summary>
/// Reports installed plugins marked with <see cref="UpdatablePluginAttribute"/> among the
/// assemblies loaded in the current app domain.
/// </summary>
public sealed class LoadedAssemblyPluginScanner : IInventoryScanner
{
    private readonly Func<IEnumerable<Assembly>> _assemblyProvider;

    /// <summary>Initializes a new instance scanning <see cref="AppDomain.CurrentDomain"/>.</summary>
    public LoadedAssemblyPluginScanner()
        : this(() => AppDomain.CurrentDomain.GetAssemblies())
    {
    }

    /// <summary>Initializes a new instance with a custom assembly source (tests).</summary>
    public LoadedAssemblyPluginScanner(Func<IEnumerable<Assembly>> assemblyProvider)
        => _assemblyProvider = assemblyProvider ?? throw new ArgumentNullException(nameof(assemblyProvider));

    /// <inheritdoc/>
    public Task ContributeAsync(ProductDefinition product, InventoryBuilder builder, CancellationToken cancellationToken)
    {
        if (builder is null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        // The provider is called on each contribution, so the scan reflects whatever is loaded at
        // that moment.
        foreach (var assembly in _assemblyProvider())
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The catch below swallows any exception, not just ones about attributes.
            UpdatablePluginAttribute? marker;
            try
            {
                marker = assembly.GetCustomAttribute<UpdatablePluginAttribute>();
            }
            catch
            {
                // Some framework / reference-only assemblies refuse custom-attribute enumeration;
                // they can never carry the marker, so skip them rather than failing the scan.
                continue;
            }

            if (marker is null)
            {
                continue;
            }

            // A marked assembly with no readable version is left out rather than reported with a
            // guessed version.
            var version = AssemblyVersionReader.Read(assembly);
            if (version is null)
            {
                continue;
            }

            // If the same marked assembly shows up twice in the sequence, two entries are added.
            builder.Plugins.Add(new InstalledPlugin(marker.PluginId, marker.GroupId, version));
        }

        return Task.CompletedTask;
    }
}
