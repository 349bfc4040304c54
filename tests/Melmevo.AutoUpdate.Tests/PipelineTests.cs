using System.Security.Cryptography;
using System.Text;
using Melmevo.AutoUpdate.Acquisition;
using Melmevo.AutoUpdate.Catalogue;
using Melmevo.AutoUpdate.Domain;
using Melmevo.AutoUpdate.Install;
using Melmevo.AutoUpdate.Inventory;
using Melmevo.AutoUpdate.Planning;
using Melmevo.UpdateServer;
using Microsoft.Extensions.DependencyInjection;

namespace Melmevo.AutoUpdate.Tests;

public class PipelineTests
{
    [Fact]
    public void Parse_ReadsSoftwarePluginsAndSettings()
    {
        var doc = XmlCatalogueParser.Parse("""
            <Software id="App" LatestVersion="2.1.0" DownloadUrl="App.msi" PdfHelpPageId="a, ,b">
              <Plugin id="P" LatestVersion="1.2" DownloadUrl="P.dll" PluginNotInInstaller="true">
                <Settings Id="S" LatestVersion="1.0" Title="T" DownloadUrl="S.xml" DoNotOverwrite="true" OrderBy="3" />
              </Plugin>
            </Software>
            """, new Uri("http://127.0.0.1/c.xml"));

        Assert.Equal(("App", new Version(2, 1, 0)), (doc.Software.Id, doc.Software.LatestVersion));
        Assert.Equal(["a", "b"], doc.Software.PdfHelpPageIds);
        var plugin = Assert.Single(doc.Plugins);
        Assert.True(plugin.PluginNotInInstaller);
        Assert.Equal(new SettingsEntry("S", new Version(1, 0), "T", "S.xml", true, 3), Assert.Single(plugin.Settings));
    }

    [Fact]
    public async Task Scan_ReportsApplicationVersionAndMarkedPlugins()
    {
        var assembly = typeof(PipelineTests).Assembly;
        var inventory = new CompositeInventory([
            new EntryAssemblyVersionScanner(assembly),
            new LoadedAssemblyPluginScanner(() => [typeof(object).Assembly, assembly])]);

        using var site = new Site();
        var installed = await inventory.ScanAsync(site.Product(), CancellationToken.None);

        Assert.Equal(new Version(1, 0, 0), installed.Application);
        Assert.Equal(new InstalledPlugin("TestPlugin", "TestGroup", new Version(1, 0, 0)), Assert.Single(installed.Plugins));
    }

    [Fact]
    public void Plan_TakesNewerInstalledPluginsWithTheirSettings()
    {
        var catalogue = XmlCatalogueParser.Parse("""
            <Software id="App" LatestVersion="1.0" DownloadUrl="App.msi">
              <Plugin id="G" LatestVersion="1.1" DownloadUrl="p/A.dll">
                <Settings Id="S2" LatestVersion="1.0" Title="T" DownloadUrl="s/2.xml" OrderBy="2" />
                <Settings Id="S1" LatestVersion="1.0" Title="T" DownloadUrl="http://127.0.0.1/s/1.xml" OrderBy="1" DoNotOverwrite="true" />
              </Plugin>
              <Plugin id="Same" LatestVersion="1.0" DownloadUrl="p/B.dll" />
              <Plugin id="NotInstalled" LatestVersion="9.0" DownloadUrl="p/C.dll" />
            </Software>
            """, new Uri("http://127.0.0.1:8/u/Catalogue.xml"));
        var installed = new InstalledSet(new Version(1, 0),
            [new InstalledPlugin("A", "G", new Version(1, 0)), new InstalledPlugin("Same", null, new Version(1, 0))]);
        using var site = new Site();

        var plan = new UpdatePlanner().Plan(site.Product(), installed, catalogue);

        Assert.Equal(["G", "S1", "S2"], plan.ToInstall.Select(p => p.Id));
        Assert.Equal("http://127.0.0.1:8/u/p/A.dll", plan.ToInstall[0].ArtifactUri.AbsoluteUri);
        Assert.Equal("http://127.0.0.1/s/1.xml", plan.ToInstall[1].ArtifactUri.AbsoluteUri);
        Assert.Equal(["true", "false"], plan.ToInstall.Skip(1).Select(p => p.Metadata["doNotOverwrite"]));
        Assert.True(plan.RequiresRestart);
    }

    [Fact]
    public void Plan_LeavesPluginsOfTheInstallerToANewerApplication()
    {
        var catalogue = XmlCatalogueParser.Parse("""
            <Software id="App" LatestVersion="2.0" DownloadUrl="App.msi">
              <Plugin id="InInstaller" LatestVersion="1.1" DownloadUrl="A.dll" />
              <Plugin id="Separate" LatestVersion="1.1" DownloadUrl="B.dll" PluginNotInInstaller="true" />
            </Software>
            """, new Uri("http://127.0.0.1/Catalogue.xml"));
        var installed = new InstalledSet(new Version(1, 0),
            [new InstalledPlugin("InInstaller", null, new Version(1, 0)), new InstalledPlugin("Separate", null, new Version(1, 0))]);
        using var site = new Site();

        var plan = new UpdatePlanner().Plan(site.Product(), installed, catalogue);

        Assert.Equal([("Separate", PackageKind.Plugin), ("App", PackageKind.Application)], plan.ToInstall.Select(p => (p.Id, p.Kind)));
    }

    [Fact]
    public async Task CheckAcquireApply_InstallsPluginAndSettingsFromTheServer()
    {
        using var site = new Site();
        var product = site.Product();
        var updater = site.Updater(product);
        var events = new Events();

        var plan = await updater.CheckAsync(events, CancellationToken.None);
        var bundle = await updater.AcquireAsync(plan, events, CancellationToken.None);
        var outcome = await updater.ApplyAsync(bundle, events, CancellationToken.None);

        Assert.Equal(["TestGroup", "TestSettings"], plan.ToInstall.Select(p => p.Id));
        Assert.True(outcome.AllSucceeded);
        Assert.Equal("plugin v1.1", File.ReadAllText(Path.Combine(product.PluginDirectory!.FullName, "TestPlugin.dll")));
        Assert.Equal("<Test v=\"1.1\" />", File.ReadAllText(Path.Combine(product.StateDirectory.FullName, "Test.xml")));
        Assert.False(bundle.SessionDirectory.Exists);
        Assert.IsType<UpdateEvent.CheckStarted>(events.All[0]);
        Assert.Contains(events.All, e => e is UpdateEvent.CheckCompleted);
        Assert.IsType<UpdateEvent.Completed>(events.All[^1]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Acquire_ChecksTheSha256(bool matching)
    {
        using var site = new Site();
        var product = site.Product();
        var sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(matching ? "plugin v1.1" : "other")));
        var package = site.Package(PackageKind.Plugin, "plugins/TestPlugin.dll", sha.ToLowerInvariant());
        var updater = site.Updater(product);

        var acquire = updater.AcquireAsync(new UpdatePlan(product, [package], true), null, CancellationToken.None);

        if (matching)
        {
            var artifact = Assert.Single((await acquire).Artifacts);
            Assert.Equal("plugin v1.1", File.ReadAllText(artifact.File.FullName));
        }
        else
        {
            var ex = await Assert.ThrowsAsync<AutoUpdateException>(() => acquire);
            Assert.IsType<AutoUpdateError.HashMismatch>(ex.Error);
            Assert.Empty(Directory.GetDirectories(Path.Combine(product.StateDirectory.FullName, product.Id)));
        }
    }

    [Fact]
    public async Task Apply_RunsEachHandler_InstallerLast()
    {
        using var site = new Site();
        var product = site.Product();
        var session = site.Work.CreateSubdirectory("session");
        var launcher = new RecordingLauncher();
        File.WriteAllText(Path.Combine(product.StateDirectory.FullName, "Keep.xml"), "mine");
        File.WriteAllText(Path.Combine(product.StateDirectory.FullName, "Replace.xml"), "old");
        var bundle = new DownloadedBundle(
            [
                Artifact(site.Package(PackageKind.Application, "Setup.msi"), "msi"),
                Artifact(site.Package(PackageKind.Plugin, "plugins/P.dll"), "dll"),
                Artifact(site.Package(PackageKind.SettingsFile, "settings/Keep.xml", doNotOverwrite: "true"), "new"),
                Artifact(site.Package(PackageKind.SettingsFile, "settings/Replace.xml"), "new"),
            ],
            session);

        var outcome = await site.Updater(product, launcher).ApplyAsync(bundle, null, CancellationToken.None);

        Assert.Equal(["P", "Keep", "Replace", "Setup"], outcome.Results.Select(r => r.Package.Id));
        Assert.True(outcome.AllSucceeded && outcome.RequiresRestart);
        Assert.Equal("Setup.msi", launcher.Launched?.Name);
        Assert.Equal("dll", File.ReadAllText(Path.Combine(product.PluginDirectory!.FullName, "P.dll")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(product.StateDirectory.FullName, "Keep.xml")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(product.StateDirectory.FullName, "Replace.xml")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(product.StateDirectory.FullName, "Replace.xml.bak")));
        Assert.True(session.Exists); // kept for the installer that runs after the host exits

        DownloadedArtifact Artifact(Package package, string content)
        {
            var file = new FileInfo(Path.Combine(session.FullName, package.Id + Path.GetExtension(package.ArtifactUri.LocalPath)));
            File.WriteAllText(file.FullName, content);
            return new DownloadedArtifact(package, file);
        }
    }

    [Fact]
    public async Task Check_MalformedCatalogue_FailsAsCatalogueMalformed()
    {
        using var site = new Site("<Software id=\"x\"");
        var events = new Events();

        var ex = await Assert.ThrowsAsync<AutoUpdateException>(() => site.Updater().CheckAsync(events, CancellationToken.None));

        Assert.IsType<AutoUpdateError.CatalogueMalformed>(ex.Error);
        Assert.Equal(ex.Error, Assert.IsType<UpdateEvent.Failed>(events.All[^1]).Error);
    }

    [Fact]
    public async Task Check_UnreachableCatalogue_FailsAsCatalogueUnreachable()
    {
        using var site = new Site();
        var nowhere = new Uri($"http://127.0.0.1:{LocalUpdateServer.FreePort()}/Catalogue.xml");

        var ex = await Assert.ThrowsAsync<AutoUpdateException>(
            () => site.Updater(site.Product(nowhere)).CheckAsync(null, CancellationToken.None));

        Assert.Equal(nowhere, Assert.IsType<AutoUpdateError.CatalogueUnreachable>(ex.Error).Url);
    }

    [Fact]
    public async Task Acquire_MissingPackage_FailsAsDownloadFailed()
    {
        using var site = new Site();
        var product = site.Product();
        var package = site.Package(PackageKind.Plugin, "plugins/Missing.dll");

        var ex = await Assert.ThrowsAsync<AutoUpdateException>(
            () => site.Updater(product).AcquireAsync(new UpdatePlan(product, [package], true), null, CancellationToken.None));

        Assert.Equal(package, Assert.IsType<AutoUpdateError.DownloadFailed>(ex.Error).Package);
    }

    [Fact]
    public async Task Acquire_UnsignedInstaller_IsRejected()
    {
        using var site = new Site();
        site.Publish("Setup.msi", "not signed");
        var product = site.Product();
        var package = site.Package(PackageKind.Application, "Setup.msi");

        var ex = await Assert.ThrowsAsync<AutoUpdateException>(
            () => site.Updater(product).AcquireAsync(new UpdatePlan(product, [package], true), null, CancellationToken.None));

        Assert.IsType<AutoUpdateError.SignatureRejected>(ex.Error);
    }

    [Fact]
    public async Task Check_Cancelled_ReportsCancelledAndThrows()
    {
        using var site = new Site();
        var events = new Events();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => site.Updater().CheckAsync(events, new CancellationToken(canceled: true)));

        Assert.IsType<AutoUpdateError.Cancelled>(Assert.IsType<UpdateEvent.Failed>(events.All[^1]).Error);
    }

    [Fact]
    public void CustomCatalogueOverride_ReadsTheUrlLeftInTheProductFolder()
    {
        using var site = new Site();
        var folder = site.Work.CreateSubdirectory("programdata");
        File.WriteAllText(Path.Combine(folder.FullName, "CustomUpdateUrl.txt"), " http://127.0.0.1:9/custom/ \n");
        var services = new ServiceCollection().AddMelmevoAutoUpdate(site.Product());

        services.UseLegacyCustomCatalogueOverride(folder.FullName);

        using var provider = services.BuildServiceProvider();
        Assert.Equal("http://127.0.0.1:9/custom/Catalogue.xml", provider.GetRequiredService<ProductDefinition>().CatalogueUri.AbsoluteUri);
    }

    private sealed class RecordingLauncher : IMsiLauncher
    {
        public FileInfo? Launched { get; private set; }

        public Task LaunchAsync(FileInfo msi, CancellationToken cancellationToken)
        {
            Launched = msi;
            return Task.CompletedTask;
        }
    }
}
