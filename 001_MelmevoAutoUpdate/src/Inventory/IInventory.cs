namespace Melmevo.AutoUpdate.Inventory;

using Domain;

/// <summary>Tells what is installed of a product.</summary>
public interface IInventory
{
    Task<InstalledSet> ScanAsync(ProductDefinition product, CancellationToken cancellationToken);
}
