/*
 * Compares the catalogue with what is installed and lists the packages to install. The application
 * is planned when the catalogue's version is newer than the installed one. A plugin is planned when
 * an installed plugin matches its id (plugin or group id) and the catalogue's version is newer, or,
 * with IncludeUninstalledPlugins, when none is installed. A plugin shipped inside the installer is
 * left to the installer when the application is planned too. Each planned plugin brings its
 * settings files, in OrderBy order, marked with their doNotOverwrite flag. Download URLs may be
 * relative to the catalogue.
 */
namespace Melmevo.AutoUpdate.Planning;

using Catalogue;
using Domain;

/// <summary>Builds an <see cref="UpdatePlan"/> from the installed set and a catalogue.</summary>
public sealed class UpdatePlanner
{
    private static readonly IReadOnlyDictionary<string, string> NoMetadata = new Dictionary<string, string>();

    private readonly UpdatePlanningOptions _options;

    public UpdatePlanner(UpdatePlanningOptions? options = null)
        => _options = options ?? new UpdatePlanningOptions();

    public UpdatePlan Plan(ProductDefinition product, InstalledSet installed, CatalogueDocument catalogue)
    {
        var packages = new List<Package>();

        var software = catalogue.Software;
        var applicationPlanned = software.LatestVersion > installed.Application;

        foreach (var plugin in catalogue.Plugins)
        {
            var current = installed.Plugins.FirstOrDefault(p => p.MatchesCatalogueId(plugin.Id));
            var wanted = current is null ? _options.IncludeUninstalledPlugins : plugin.LatestVersion > current.Version;
            if (!wanted || (applicationPlanned && !plugin.PluginNotInInstaller))
            {
                continue;
            }

            packages.Add(new Package(plugin.Id, PackageKind.Plugin, plugin.LatestVersion,
                Resolve(catalogue, plugin.DownloadUrl), Sha256: null, NoMetadata));

            foreach (var settings in plugin.Settings.OrderBy(s => s.OrderBy))
            {
                var metadata = new Dictionary<string, string> { ["doNotOverwrite"] = settings.DoNotOverwrite ? "true" : "false" };
                packages.Add(new Package(settings.Id, PackageKind.SettingsFile, settings.LatestVersion,
                    Resolve(catalogue, settings.DownloadUrl), Sha256: null, metadata));
            }
        }

        if (applicationPlanned)
        {
            packages.Add(new Package(software.Id, PackageKind.Application, software.LatestVersion,
                Resolve(catalogue, software.DownloadUrl), Sha256: null, NoMetadata));
        }

        // Plugin copies and the installer both take effect only after the host restarts.
        var requiresRestart = packages.Exists(p => p.Kind != PackageKind.SettingsFile);
        return new UpdatePlan(product, packages, requiresRestart);
    }

    /// <summary>An absolute URL stays as it is; a relative one is taken against the catalogue's location.</summary>
    private static Uri Resolve(CatalogueDocument catalogue, string downloadUrl) => new(catalogue.Source, downloadUrl);
}
