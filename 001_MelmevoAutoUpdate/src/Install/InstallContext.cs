using Melmevo.AutoUpdate.Domain;

namespace Melmevo.AutoUpdate.Install;

/// <summary>
/// Locations the host exposes to install handlers.
/// </summary>
/// <param name="Product">The product definition supplying the install directories.</param>
public sealed record InstallContext(ProductDefinition Product);
