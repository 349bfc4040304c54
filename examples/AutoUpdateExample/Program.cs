/*
 * Example of the auto-update library: a local update server (stubs/Melmevo.UpdateServer) publishes a
 * catalogue with a newer DemoPlugin and its settings file; the pipeline registered by
 * AddMelmevoAutoUpdate checks, downloads, verifies and applies them into a temporary install
 * folder, printing each event. This program is itself the installed DemoPlugin 1.0.0 (see the
 * assembly attribute) and the application, whose version the catalogue does not exceed.
 */
using System.Security.Cryptography;
using Melmevo.AutoUpdate;
using Melmevo.AutoUpdate.Domain;
using Melmevo.UpdateServer;
using Microsoft.Extensions.DependencyInjection;

[assembly: UpdatablePlugin("DemoPlugin")]

var work = Directory.CreateTempSubdirectory("autoupdate-example-");
try
{
    // What the publisher puts on the server: the catalogue, the plugin DLL and its settings file.
    var published = work.CreateSubdirectory("published");
    Directory.CreateDirectory(Path.Combine(published.FullName, "plugins"));
    Directory.CreateDirectory(Path.Combine(published.FullName, "settings"));
    File.Copy(typeof(Program).Assembly.Location, Path.Combine(published.FullName, "plugins", "DemoPlugin.dll"));
    File.WriteAllText(Path.Combine(published.FullName, "settings", "DemoSettings.xml"), "<DemoSettings Speed=\"2\" />");
    File.WriteAllText(Path.Combine(published.FullName, "Catalogue.xml"), """
        <Software id="Demo" LatestVersion="1.0.0" DownloadUrl="Demo.msi">
          <Plugin id="DemoPlugin" LatestVersion="1.1.0" DownloadUrl="plugins/DemoPlugin.dll">
            <Settings Id="DemoSettings" LatestVersion="1.1.0" Title="Demo settings" DownloadUrl="settings/DemoSettings.xml" />
          </Plugin>
        </Software>
        """);

    using var server = LocalUpdateServer.Start(published.FullName);
    var product = new ProductDefinition(
        Id: "Demo",
        DisplayName: "Demo product",
        CatalogueUri: new Uri(server.BaseUri, "Catalogue.xml"),
        InstallDirectory: work.CreateSubdirectory("install"),
        PluginDirectory: work.CreateSubdirectory("install/plugins"),
        StateDirectory: work.CreateSubdirectory("data"));
    Console.WriteLine($"Catalogue: {product.CatalogueUri}");

    var services = new ServiceCollection();
    services.AddMelmevoAutoUpdate(product);
    using var provider = services.BuildServiceProvider();
    var updater = provider.GetRequiredService<IUpdateService>();
    var progress = new PrintingProgress();

    var plan = await updater.CheckAsync(progress, CancellationToken.None);

    // The catalogue carries no digests; this publisher knows its files, so it gives their SHA-256
    // and the acquisition checks them.
    plan = plan with
    {
        ToInstall = plan.ToInstall
            .Select(p => p with { Sha256 = Sha256Of(Path.Combine(published.FullName, p.ArtifactUri.AbsolutePath.TrimStart('/'))) })
            .ToList(),
    };

    var bundle = await updater.AcquireAsync(plan, progress, CancellationToken.None);
    var outcome = await updater.ApplyAsync(bundle, progress, CancellationToken.None);

    Console.WriteLine($"All succeeded: {outcome.AllSucceeded}, restart required: {outcome.RequiresRestart}");
    foreach (var file in new[] { product.InstallDirectory, product.StateDirectory }
                 .SelectMany(d => d.GetFiles("*", SearchOption.AllDirectories)))
    {
        Console.WriteLine($"  {Path.GetRelativePath(work.FullName, file.FullName)} ({file.Length} bytes)");
    }
}
finally
{
    work.Delete(recursive: true);
}

static string Sha256Of(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

/// <summary>Prints each pipeline event as it is reported.</summary>
internal sealed class PrintingProgress : IProgress<UpdateEvent>
{
    public void Report(UpdateEvent e) => Console.WriteLine(e switch
    {
        UpdateEvent.CheckStarted s => $"CheckStarted     {s.Product.DisplayName}",
        UpdateEvent.CheckCompleted c => $"CheckCompleted   {string.Join(", ", c.Plan.ToInstall.Select(p => $"{p.Kind} {p.Id} {p.Version}"))}",
        UpdateEvent.DownloadStarted d => $"DownloadStarted  {d.Package.ArtifactUri}",
        UpdateEvent.DownloadProgress d => $"DownloadProgress {d.Package.Id} {d.Bytes} of {d.Total} bytes",
        UpdateEvent.DownloadCompleted d => $"DownloadCompleted {d.Package.Id}, checking SHA-256 {d.Package.Sha256?[..12]}…",
        UpdateEvent.SignatureVerified v => $"SignatureVerified {v.Package.Id}",
        UpdateEvent.InstallStarted i => $"InstallStarted   {i.Package.Kind} {i.Package.Id}",
        UpdateEvent.PackageInstalled i => $"PackageInstalled {i.Package.Id}",
        UpdateEvent.Failed f => $"Failed           {f.Package?.Id}: {f.Error.Message}",
        UpdateEvent.Completed c => $"Completed        {c.Outcome.Results.Count} package(s)",
        _ => e.ToString(),
    });
}
