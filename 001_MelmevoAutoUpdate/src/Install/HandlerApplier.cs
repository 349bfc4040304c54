/*
 * Applies a downloaded bundle. Artifacts are sorted so the application package comes last. Each
 * one goes to the first handler whose CanHandle accepts it, and every result is collected as a
 * HandlerOutcome. Progress reports a start event and then either a success or a failure event for
 * each artifact. The loop stops after the application package installs successfully. The session
 * directory is deleted afterwards, unless an application install succeeded, in which case it is
 * kept for the launched installer.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Melmevo.AutoUpdate.Install;

using Acquisition;
using Domain;

/// <summary>
/// Runs each artifact through the first <see cref="IInstallHandler"/> that claims it,
/// applying the application package last.
/// </summary>
/// <remarks>
/// A failing handler is surfaced as an <see cref="HandlerOutcome"/> rather than aborting the
/// remaining handlers, so one missing file cannot strand the other packages in a mixed
/// release.
/// </remarks>
public sealed class HandlerApplier : IApplier
{
    /// <summary>
    /// Order matters: when several handlers accept the same package kind, the earliest one wins.
    /// </summary>
    private readonly IReadOnlyList<IInstallHandler> _handlers;
    /// <summary>
    /// Used only for cleanup warnings and handler errors; outcomes do not depend on it.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger<HandlerApplier> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="HandlerApplier"/> class.
    /// </summary>
    /// <param name="handlers">The registered handlers; each artifact is offered to them in order.</param>
    /// <param name="logger">
    /// Optional logger. Defaults to a null logger so the class is usable without MEL wiring.
    /// </param>
    public HandlerApplier(IEnumerable<IInstallHandler> handlers, Microsoft.Extensions.Logging.ILogger<HandlerApplier>? logger = null)
    {
        if (handlers is null)
        {
            throw new ArgumentNullException(nameof(handlers));
        }

        // A non-list sequence is materialised once, so repeated lookups in RunHandlerAsync do not
        // enumerate it again.
        _handlers = handlers as IReadOnlyList<IInstallHandler> ?? handlers.ToList();
        _logger = logger ?? NullLogger<HandlerApplier>.Instance;
    }

    /// <inheritdoc/>
    public async Task<InstallOutcome> ApplyAsync(
        DownloadedBundle bundle,
        InstallContext context,
        IProgress<UpdateEvent>? progress,
        CancellationToken cancellationToken)
    {
        if (bundle is null)
        {
            throw new ArgumentNullException(nameof(bundle));
        }

        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var ordered = OrderForApplication(bundle.Artifacts);
        // The list is declared outside the try so that the finally block can inspect whatever
        // outcomes were recorded before a cancellation or exception.
        var outcomes = new List<HandlerOutcome>(ordered.Count);

        try
        {
            foreach (var artifact in ordered)
            {
                // A cancellation here propagates as an exception, not as an outcome, and the
                // finally block still runs its cleanup.
                cancellationToken.ThrowIfCancellationRequested();

                progress?.Report(new UpdateEvent.InstallStarted(artifact.Package));

                var outcome = await RunHandlerAsync(artifact, context, cancellationToken).ConfigureAwait(false);

                outcomes.Add(outcome);

                if (outcome.Success)
                {
                    progress?.Report(new UpdateEvent.PackageInstalled(artifact.Package));
                }
                else
                {
                    // A failed outcome with no Error is still reported with a generic
                    // InstallFailed, so listeners always receive an error object.
                    progress?.Report(new UpdateEvent.Failed(
                        artifact.Package,
                        outcome.Error ?? new AutoUpdateError.InstallFailed(
                            artifact.Package,
                            new InvalidOperationException("Handler reported failure without detail."))));
                }

                // The MSI replaces the running binaries; once it has been handed off,
                // nothing further is applied.
                if (artifact.Package.Kind == PackageKind.Application &&
                    outcome.Success)
                {
                    // Because the application package is sorted last, this break can skip only
                    // further application artifacts. Skipped artifacts get no outcome at all.
                    break;
                }
            }

            return new InstallOutcome(outcomes);
        }
        finally
        {
            // The session is single-use; remove it whenever a relaunch is not pending, including on
            // a failed handler, so session folders do not pile up. A successful application install
            // deliberately keeps the folder because the launched MSI still needs the artifact path
            // after the parent process exits.
            var keepForMsi = outcomes.Exists(
                o => o.Package.Kind == PackageKind.Application && o.Success);
            // When cleanup is skipped, the session folder must be removed elsewhere, since nothing
            // here deletes it later.
            if (!keepForMsi)
            {
                TryDeleteSessionDirectory(bundle.SessionDirectory);
            }
        }
    }

    /// <summary>
    /// Errors are logged and swallowed so that a cleanup failure cannot replace the install result,
    /// or an exception already in flight, from the finally block.
    /// </summary>
    private void TryDeleteSessionDirectory(DirectoryInfo dir)
    {
        try
        {
            // DirectoryInfo caches its state, so Refresh makes Exists reflect the disk now, after
            // the handlers have run.
            dir.Refresh();
            if (dir.Exists)
            {
                dir.Delete(recursive: true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clean up session directory {Path}.", dir.FullName);
        }
    }

    private async Task<HandlerOutcome> RunHandlerAsync(
        DownloadedArtifact artifact,
        InstallContext context,
        CancellationToken ct)
    {
        // Returns a failed outcome instead of throwing, so a package with no matching handler does
        // not stop the others.
        var handler = _handlers.FirstOrDefault(h => h.CanHandle(artifact.Package));
        if (handler is null)
        {
            _logger.LogError(
                "No handler for package {PackageId} of kind {Kind}.",
                artifact.Package.Id,
                artifact.Package.Kind);

            return new HandlerOutcome(
                artifact.Package,
                Success: false,
                RestartPending: false,
                new AutoUpdateError.InstallFailed(
                    artifact.Package,
                    new InvalidOperationException(
                        $"No handler registered for package kind {artifact.Package.Kind}.")));
        }

        try
        {
            // A handler signals failure by returning !Success (so multiple artifacts still get
            // their turn). A thrown exception is an unexpected bug or dependency failure, folded
            // to the same shape.
            return await handler.InstallAsync(artifact.Package, artifact.File, context, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Handler {Handler} threw while installing {PackageId}.",
                handler.GetType().Name,
                artifact.Package.Id);

            return new HandlerOutcome(
                artifact.Package,
                Success: false,
                RestartPending: false,
                new AutoUpdateError.InstallFailed(artifact.Package, ex));
        }
    }

    /// <summary>
    /// The sort is stable and keeps the original order within each group. For example, [App,
    /// PluginA, Settings] becomes [PluginA, Settings, App]. Two application artifacts would keep
    /// their relative order at the end.
    /// </summary>
    private static IReadOnlyList<DownloadedArtifact> OrderForApplication(
        IEnumerable<DownloadedArtifact> artifacts)
    {
        return artifacts
            .Select((a, i) => (Artifact: a, Order: i))
            .OrderBy(x => x.Artifact.Package.Kind == PackageKind.Application ? 1 : 0)
            .ThenBy(x => x.Order)
            .Select(x => x.Artifact)
            .ToList();
    }
}
