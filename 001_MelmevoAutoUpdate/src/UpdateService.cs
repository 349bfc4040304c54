/*
 * The update pipeline behind IUpdateService. Check: scan what is installed, fetch and parse the
 * catalogue, plan, report CheckCompleted, then push the usage log when the host registered a
 * reporter. Acquire: download every package into a new session folder under the product's
 * StateDirectory (the host's download folder), check its SHA-256 when it has one and the
 * installer's Authenticode signature.
 * Apply: hand the bundle to the applier and report Completed. Each failure is reported as
 * UpdateEvent.Failed with its AutoUpdateError and thrown as AutoUpdateException; cancellation is
 * reported as Cancelled and rethrown as it came.
 */
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Melmevo.AutoUpdate;

using Acquisition;
using Catalogue;
using Domain;
using Install;
using Inventory;
using Planning;
using Telemetry;

/// <summary>Default <see cref="IUpdateService"/> for one product.</summary>
public sealed class UpdateService : IUpdateService
{
    private readonly ProductDefinition _product;
    private readonly IInventory _inventory;
    private readonly CatalogueClient _catalogue;
    private readonly UpdatePlanner _planner;
    private readonly PackageDownloader _downloader;
    private readonly AuthenticodeVerifier _verifier;
    private readonly IApplier _applier;
    private readonly IUsageReporter? _usageReporter;
    private readonly ILogger<UpdateService> _logger;

    public UpdateService(
        ProductDefinition product,
        IInventory inventory,
        CatalogueClient catalogue,
        UpdatePlanner planner,
        PackageDownloader downloader,
        AuthenticodeVerifier verifier,
        IApplier applier,
        IUsageReporter? usageReporter = null,
        ILogger<UpdateService>? logger = null)
    {
        _product = product ?? throw new ArgumentNullException(nameof(product));
        _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        _catalogue = catalogue ?? throw new ArgumentNullException(nameof(catalogue));
        _planner = planner ?? throw new ArgumentNullException(nameof(planner));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _applier = applier ?? throw new ArgumentNullException(nameof(applier));
        _usageReporter = usageReporter;
        _logger = logger ?? NullLogger<UpdateService>.Instance;
    }

    /// <inheritdoc/>
    public async Task<UpdatePlan> CheckAsync(IProgress<UpdateEvent>? progress, CancellationToken cancellationToken)
    {
        progress?.Report(new UpdateEvent.CheckStarted(_product));
        UpdatePlan plan;
        try
        {
            var installed = await _inventory.ScanAsync(_product, cancellationToken).ConfigureAwait(false);
            var uri = _product.CatalogueUri;
            // A catalogue on this machine needs no network.
            if (!uri.IsLoopback && !NetworkInterface.GetIsNetworkAvailable())
            {
                throw Fail(progress, null, new AutoUpdateError.NoNetwork($"No network is available to reach {uri}."));
            }

            CatalogueDocument catalogue;
            try
            {
                catalogue = await _catalogue.FetchAsync(uri, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                throw Fail(progress, null, new AutoUpdateError.CatalogueUnreachable(uri, ex));
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Not the caller's cancellation: HttpClient's timeout.
                throw Fail(progress, null, new AutoUpdateError.CatalogueUnreachable(uri, ex));
            }
            catch (CatalogueParseException ex)
            {
                throw Fail(progress, null, new AutoUpdateError.CatalogueMalformed(ex.Message, ex));
            }

            plan = _planner.Plan(_product, installed, catalogue);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            progress?.Report(new UpdateEvent.Failed(null, new AutoUpdateError.Cancelled()));
            throw;
        }

        progress?.Report(new UpdateEvent.CheckCompleted(plan));
        await PushUsageAsync(cancellationToken).ConfigureAwait(false);
        return plan;
    }

    /// <inheritdoc/>
    public async Task<DownloadedBundle> AcquireAsync(UpdatePlan plan, IProgress<UpdateEvent>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // One single-use session folder per acquisition; the applier deletes it after installing.
        var root = DownloadPaths.ProductRoot(plan.Product.StateDirectory.FullName, plan.Product.Id);
        var session = Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N")));
        var artifacts = new List<DownloadedArtifact>();
        Package? current = null;
        try
        {
            for (var i = 0; i < plan.ToInstall.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                current = plan.ToInstall[i];
                progress?.Report(new UpdateEvent.DownloadStarted(current));
                // A folder per package, so two packages with the same file name do not collide.
                var file = await _downloader
                    .DownloadAsync(current, new DirectoryInfo(Path.Combine(session.FullName, i.ToString())), progress, cancellationToken)
                    .ConfigureAwait(false);
                progress?.Report(new UpdateEvent.DownloadCompleted(current, file));

                // Installers must be signed; plugin DLLs and settings files are checked by digest only.
                if (current.Kind == PackageKind.Application)
                {
                    var signature = _verifier.Verify(file);
                    if (!signature.IsValid)
                    {
                        throw new SignatureVerificationException(current, signature.FailureReason ?? "not signed");
                    }

                    _logger.LogInformation("{PackageId} is signed by {Signer}.", current.Id, signature.SignerSubject);
                    progress?.Report(new UpdateEvent.SignatureVerified(current));
                }

                artifacts.Add(new DownloadedArtifact(current, file));
            }
        }
        catch (Exception ex)
        {
            TryDelete(session);
            AutoUpdateError? error = ex switch
            {
                OperationCanceledException when cancellationToken.IsCancellationRequested => new AutoUpdateError.Cancelled(),
                DownloadFailedException dfe => new AutoUpdateError.DownloadFailed(dfe.Package, dfe),
                HashMismatchException hme => new AutoUpdateError.HashMismatch(hme.Package, hme.Expected, hme.Actual),
                SignatureVerificationException sve => new AutoUpdateError.SignatureRejected(sve.Package, sve.Detail),
                _ => null,
            };
            if (error is null)
            {
                throw;
            }

            if (error is AutoUpdateError.Cancelled)
            {
                progress?.Report(new UpdateEvent.Failed(current, error));
                throw;
            }

            throw Fail(progress, current, error);
        }

        return new DownloadedBundle(artifacts, session);
    }

    /// <inheritdoc/>
    public async Task<InstallOutcome> ApplyAsync(DownloadedBundle bundle, IProgress<UpdateEvent>? progress, CancellationToken cancellationToken)
    {
        InstallOutcome outcome;
        try
        {
            outcome = await _applier.ApplyAsync(bundle, new InstallContext(_product), progress, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            progress?.Report(new UpdateEvent.Failed(null, new AutoUpdateError.Cancelled()));
            throw;
        }

        progress?.Report(new UpdateEvent.Completed(outcome));
        return outcome;
    }

    private static AutoUpdateException Fail(IProgress<UpdateEvent>? progress, Package? package, AutoUpdateError error)
    {
        progress?.Report(new UpdateEvent.Failed(package, error));
        return new AutoUpdateException(error);
    }

    /// <summary>The usage log is a side job of the check: its failure is logged, not passed on.</summary>
    private async Task PushUsageAsync(CancellationToken cancellationToken)
    {
        if (_usageReporter is null)
        {
            return;
        }

        try
        {
            await _usageReporter.PushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Pushing the usage log failed.");
        }
    }

    private void TryDelete(DirectoryInfo dir)
    {
        try
        {
            dir.Refresh();
            if (dir.Exists)
            {
                dir.Delete(recursive: true);
            }
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Failed to clean up session directory {Path}.", dir.FullName);
        }
    }
}
