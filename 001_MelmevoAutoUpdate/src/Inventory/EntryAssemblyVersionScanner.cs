/*
 * Gives the builder the application version, read from an assembly supplied by a factory that
 * defaults to the process entry assembly. If no assembly or no version is found, it adds nothing,
 * and Build then fails unless another scanner set the version.
 */
using System.Reflection;

namespace Melmevo.AutoUpdate.Inventory;

using Domain;

/// <summary>
/// Sets the <see cref="InventoryBuilder.Application"/> version from the .NET
/// <see cref="Assembly.GetEntryAssembly"/> entry assembly.
/// </summary>
public sealed class EntryAssemblyVersionScanner : IInventoryScanner
{
    /// <summary>
    /// Called again on every ContributeAsync, not once at construction.
    /// </summary>
    private readonly Func<Assembly?> _assemblyFactory;

    /// <summary>Initializes a new instance using the process entry assembly.</summary>
    public EntryAssemblyVersionScanner()
        : this(Assembly.GetEntryAssembly)
    {
    }

    /// <summary>
    /// Initializes a new instance with a custom assembly provider (for tests).
    /// </summary>
    public EntryAssemblyVersionScanner(Func<Assembly?> assemblyFactory)
        => _assemblyFactory = assemblyFactory ?? throw new ArgumentNullException(nameof(assemblyFactory));

    /// <summary>
    /// Initializes a new instance forcing a specific assembly (for tests).
    /// </summary>
    public EntryAssemblyVersionScanner(Assembly assembly)
        : this(() => assembly ?? throw new ArgumentNullException(nameof(assembly)))
    {
    }

    /// <inheritdoc/>
    public Task ContributeAsync(ProductDefinition product, InventoryBuilder builder, CancellationToken cancellationToken)
    {
        if (builder is null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        var assembly = _assemblyFactory();
        // The entry assembly can be null, for example when the process was started by an unmanaged
        // host; in that case the builder is left untouched rather than an error being thrown.
        if (assembly is not null)
        {
            var version = AssemblyVersionReader.Read(assembly);
            if (version is not null)
            {
                builder.Application = version;
            }
        }

        return Task.CompletedTask;
    }
}
