/*
 * Builds the installed-software picture by passing one shared InventoryBuilder through every
 * scanner in turn and then folding it into an InstalledSet. Scanners run one after another, never
 * in parallel. A later scanner can overwrite the application version that an earlier one set.
 */
namespace Melmevo.AutoUpdate.Inventory;

using Domain;

/// <summary>
/// Runs a set of scanners and folds their contributions into one <see cref="InstalledSet"/>.
/// </summary>
/// <remarks>
/// A missing application version is a wiring fault and surfaces immediately from
/// <see cref="InventoryBuilder.Build"/> rather than as a confusing bad plan later.
/// </remarks>
public sealed class CompositeInventory : IInventory
{
    private readonly IReadOnlyList<IInventoryScanner> _scanners;

    /// <summary>
    /// Initializes a new instance of the <see cref="CompositeInventory"/> class.
    /// </summary>
    /// <param name="scanners">The scanners to run, in order.</param>
    public CompositeInventory(IEnumerable<IInventoryScanner> scanners)
    {
        if (scanners is null)
        {
            throw new ArgumentNullException(nameof(scanners));
        }

        // A list passed in is used as it is; any other sequence is copied into a list once, so
        // each scan sees the same scanners in the same order.
        _scanners = scanners as IReadOnlyList<IInventoryScanner> ?? new List<IInventoryScanner>(scanners);
    }

    /// <inheritdoc/>
    public async Task<InstalledSet> ScanAsync(ProductDefinition product, CancellationToken cancellationToken)
    {
        if (product is null)
        {
            throw new ArgumentNullException(nameof(product));
        }

        // A new builder is made for each call, so nothing carries over from one scan to the next.
        var builder = new InventoryBuilder();
        foreach (var scanner in _scanners)
        {
            // Cancellation is checked only between scanners; a scanner already running stops only
            // if it watches the token itself.
            cancellationToken.ThrowIfCancellationRequested();
            await scanner.ContributeAsync(product, builder, cancellationToken).ConfigureAwait(false);
        }

        // Throws if no scanner set the application version.
        return builder.Build();
    }
}
