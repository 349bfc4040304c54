/*
 * Builds, on first request, a separate dependency-injection container for each of two products and
 * returns the update dialog service resolved from it. The service is cached in a field, so later
 * calls reuse the same dialog. Each container starts with the library's registrations, custom
 * usage reporting and a custom logger provider. The default entry-assembly version scanner is then
 * swapped for a product-specific scanner. Only the main tool's container also replaces every
 * installer launcher with one that restarts the application.
 */
using Microsoft.Extensions.DependencyInjection;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Implementations.Classes.AutoUpdate;
using Melmevo.AutoUpdate;
using Melmevo.AutoUpdate.Domain;
using Melmevo.AutoUpdate.Inventory;
using Melmevo.AutoUpdate.Install;
using Melmevo.AutoUpdate.Telemetry;
using Melmevo.AutoUpdate.Wpf;
using Microsoft.Extensions.Logging;
namespace CircuitToolsV3.Implementations.Services

{
    internal sealed class UpdatePipelineFactory : IUpdatePipelineFactory
    {
        private IUpdateDialogService circuitToolsDialogService;
        private IUpdateDialogService circuitDatabaseDialogService;

        public IUpdateDialogService GetCircuitToolsDialogService()
        {
            // The container is built only when the field is null, so only the first call pays the
            // setup cost.
            return circuitToolsDialogService ??= CreateDialogService(
                AutoUpdateProducts.CircuitTools(),
                "Circuit Tools V3",
                new Ct3FileVersionScanner(),
                useRestartingLauncher: true);
        }

        public IUpdateDialogService GetCircuitDatabaseDialogService()
        {
            return circuitDatabaseDialogService ??= CreateDialogService(
                AutoUpdateProducts.CircuitDatabase(),
                "Start Finish DataBase",
                new CircuitDatabaseVersionScanner(),
                useRestartingLauncher: false);
        }

        private static IUpdateDialogService CreateDialogService(ProductDefinition product,
                                                                string customUpdateUrlFolderName,
                                                                IInventoryScanner customScanner,
                                                                bool useRestartingLauncher)
        {
            ServiceCollection services = new ServiceCollection();
            services.AddMelmevoAutoUpdate(product);
            services.AddMelmevoAutoUpdateWpf();
            services.UseLegacyCustomCatalogueOverride(customUpdateUrlFolderName);
            services.AddSingleton<IUsageReporter, SoftwareUsageReporter>();
            services.AddLogging(builder => builder.AddProvider(new RLLoggerProvider()));

            // Walking backwards keeps RemoveAt from shifting entries not yet visited. Only the
            // entry-assembly scanner registration is dropped, and any other scanner registrations
            // stay.
            for (int i = services.Count - 1; i >= 0; i--)
            {
                ServiceDescriptor descriptor = services[i];
                if (descriptor.ServiceType == typeof(IInventoryScanner) &&
                    descriptor.ImplementationType == typeof(EntryAssemblyVersionScanner))
                {
                    services.RemoveAt(i);
                }
            }

            // Registered as an instance, so this one scanner object serves the container for its
            // whole life.
            services.AddSingleton<IInventoryScanner>(customScanner);
            if (useRestartingLauncher)
            {
                // Every launcher registration goes, whatever its implementation, so resolving one
                // or all launchers yields only the restarting one.
                for (int i = services.Count - 1; i >= 0; i--)
                {
                    if (services[i].ServiceType == typeof(IMsiLauncher))
                    {
                        services.RemoveAt(i);
                    }
                }

                services.AddSingleton<IMsiLauncher, Ct3RestartingMsiLauncher>();
            }

            return services.BuildServiceProvider().GetRequiredService<IUpdateDialogService>();
        }
    }
}
