/*
 * Registers the update pipeline for one product in a host container: the product, the inventory
 * with its default scanners (entry assembly version, loaded [UpdatablePlugin] assemblies), the
 * catalogue client, planner, downloader, signature check, the three install handlers with the
 * shell launcher, the applier and the update service. Scanners, handlers and the launcher are
 * registered by implementation type, so a host can find and replace them. A usage reporter and a
 * logger are the host's to add. UseLegacyCustomCatalogueOverride points the product at the
 * catalogue named in CustomUpdateUrl.txt, the file the legacy updater left in the product's
 * ProgramData folder, when that file exists.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Melmevo.AutoUpdate;

using Acquisition;
using Catalogue;
using Domain;
using Install;
using Inventory;
using Planning;

/// <summary><see cref="IServiceCollection"/> extensions that wire up the update pipeline.</summary>
public static class AutoUpdateServiceCollectionExtensions
{
    /// <summary>Name of the file that holds a custom catalogue location.</summary>
    public const string CustomUpdateUrlFileName = "CustomUpdateUrl.txt";

    public static IServiceCollection AddMelmevoAutoUpdate(this IServiceCollection services, ProductDefinition product)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(product);

        services.AddSingleton(product);
        services.TryAddSingleton(new UpdatePlanningOptions());
        services.TryAddSingleton<HttpClient>(_ => new HttpClient());

        services.AddSingleton<IInventoryScanner, EntryAssemblyVersionScanner>();
        services.AddSingleton<IInventoryScanner, LoadedAssemblyPluginScanner>();
        services.TryAddSingleton<IInventory, CompositeInventory>();

        services.TryAddSingleton<CatalogueClient>();
        services.TryAddSingleton<UpdatePlanner>();
        services.TryAddSingleton<PackageDownloader>();
        services.TryAddSingleton<AuthenticodeVerifier>();

        services.AddSingleton<IMsiLauncher, ShellExecuteMsiLauncher>();
        services.AddSingleton<IInstallHandler, MsiInstallHandler>();
        services.AddSingleton<IInstallHandler, PluginCopyHandler>();
        services.AddSingleton<IInstallHandler>(_ => new SettingsFileHandler(SettingsTarget));
        services.TryAddSingleton<IApplier, HandlerApplier>();

        services.TryAddSingleton<IUpdateService, UpdateService>();
        return services;
    }

    /// <summary>
    /// When <c>%ProgramData%\Melmevo\&lt;folderName&gt;\CustomUpdateUrl.txt</c> holds an absolute URL,
    /// the product's catalogue is read from there: a URL ending in '/' names a folder that holds
    /// the catalogue file, any other URL the catalogue itself. A rooted folderName is used as the
    /// folder as it is. Without the file the catalogue URI stays as it was.
    /// </summary>
    public static IServiceCollection UseLegacyCustomCatalogueOverride(this IServiceCollection services, string folderName)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrEmpty(folderName);

        var descriptor = services.LastOrDefault(d => d.ServiceType == typeof(ProductDefinition) && d.ImplementationInstance is not null)
            ?? throw new InvalidOperationException("Call AddMelmevoAutoUpdate before UseLegacyCustomCatalogueOverride.");
        var product = (ProductDefinition)descriptor.ImplementationInstance!;

        var file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Melmevo",
            folderName,
            CustomUpdateUrlFileName);
        if (!File.Exists(file)
            || !Uri.TryCreate(File.ReadAllText(file).Trim(), UriKind.Absolute, out var custom))
        {
            return services;
        }

        var catalogue = custom.AbsoluteUri.EndsWith('/')
            ? new Uri(custom, Path.GetFileName(product.CatalogueUri.LocalPath))
            : custom;
        services.Replace(ServiceDescriptor.Singleton(product with { CatalogueUri = catalogue }));
        return services;
    }

    /// <summary>A settings file goes into the product's state folder under its published file name.</summary>
    private static FileInfo SettingsTarget(Package package, InstallContext context)
        => new(Path.Combine(context.Product.StateDirectory.FullName, Path.GetFileName(package.ArtifactUri.LocalPath)));
}
