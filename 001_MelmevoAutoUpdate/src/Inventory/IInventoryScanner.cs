namespace Melmevo.AutoUpdate.Inventory;

using Domain;

/// <summary>Adds what it finds (the application version, installed plugins) to the builder.</summary>
public interface IInventoryScanner
{
    Task ContributeAsync(ProductDefinition product, InventoryBuilder builder, CancellationToken cancellationToken);
}
