using Melmevo.AutoUpdate;
using Melmevo.AutoUpdate.Domain;
using Melmevo.AutoUpdate.Install;
using Melmevo.AutoUpdate.Inventory;
using Melmevo.UpdateServer;
using Microsoft.Extensions.DependencyInjection;

// This test assembly is the installed plugin "TestPlugin" (group "TestGroup"), version 1.0.0.
[assembly: UpdatablePlugin("TestPlugin", "TestGroup")]

namespace Melmevo.AutoUpdate.Tests;

/// <summary>
/// A publisher folder served on 127.0.0.1, an install folder and the pipeline wired as a host does
/// (AddMelmevoAutoUpdate, then the application scanner swapped for one reading this assembly).
/// </summary>
internal sealed class Site : IDisposable
{
    public const string Catalogue = """
        <Software id="Test" LatestVersion="1.0.0" DownloadUrl="Setup.msi">
          <Plugin id="TestGroup" LatestVersion="1.1.0" DownloadUrl="plugins/TestPlugin.dll">
            <Settings Id="TestSettings" LatestVersion="1.1.0" Title="Test settings" DownloadUrl="settings/Test.xml" />
          </Plugin>
        </Software>
        """;

    private ServiceProvider? _provider;

    public Site(string catalogue = Catalogue)
    {
        Publish("Catalogue.xml", catalogue);
        Publish("plugins/TestPlugin.dll", "plugin v1.1");
        Publish("settings/Test.xml", "<Test v=\"1.1\" />");
        Server = LocalUpdateServer.Start(Published.FullName);
    }

    public DirectoryInfo Work { get; } = Directory.CreateTempSubdirectory("au-tests-");
    public DirectoryInfo Published => Work.CreateSubdirectory("published");
    public LocalUpdateServer Server { get; }

    public ProductDefinition Product(Uri? catalogueUri = null) => new(
        Id: "Test",
        DisplayName: "Test product",
        CatalogueUri: catalogueUri ?? new Uri(Server.BaseUri, "Catalogue.xml"),
        InstallDirectory: Work.CreateSubdirectory("install"),
        PluginDirectory: Work.CreateSubdirectory("install/plugins"),
        StateDirectory: Work.CreateSubdirectory("data"));

    public void Publish(string path, string content)
    {
        var file = new FileInfo(Path.Combine(Published.FullName, path));
        file.Directory!.Create();
        File.WriteAllText(file.FullName, content);
    }

    public IUpdateService Updater(ProductDefinition? product = null, IMsiLauncher? launcher = null)
    {
        var services = new ServiceCollection().AddMelmevoAutoUpdate(product ?? Product());
        for (var i = services.Count - 1; i >= 0; i--)
        {
            if (services[i].ImplementationType == typeof(EntryAssemblyVersionScanner)
                || (launcher is not null && services[i].ServiceType == typeof(IMsiLauncher)))
            {
                services.RemoveAt(i);
            }
        }

        services.AddSingleton<IInventoryScanner>(new EntryAssemblyVersionScanner(typeof(Site).Assembly));
        if (launcher is not null)
        {
            services.AddSingleton(launcher);
        }

        _provider = services.BuildServiceProvider();
        return _provider.GetRequiredService<IUpdateService>();
    }

    public Package Package(PackageKind kind, string path, string? sha256 = null, string doNotOverwrite = "false") => new(
        Path.GetFileNameWithoutExtension(path), kind, new Version(1, 1), new Uri(Server.BaseUri, path), sha256,
        new Dictionary<string, string> { ["doNotOverwrite"] = doNotOverwrite });

    public void Dispose()
    {
        _provider?.Dispose();
        Server.Dispose();
        Work.Delete(recursive: true);
    }
}

/// <summary>Keeps every reported event, in order, on the reporting thread.</summary>
internal sealed class Events : IProgress<UpdateEvent>
{
    public List<UpdateEvent> All { get; } = [];

    public void Report(UpdateEvent value)
    {
        lock (All)
        {
            All.Add(value);
        }
    }
}
