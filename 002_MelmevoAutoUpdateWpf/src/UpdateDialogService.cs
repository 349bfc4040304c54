/*
 * Runs one check-and-prompt round. It creates a fresh view model and checks for updates, with
 * progress fed into that view model. It shows the modal window only when updates exist or the
 * caller asks for it. After the window closes, it applies the bundle if an install was requested
 * but no outcome exists yet. The returned result pairs "updates were found" with whichever install
 * outcome is available.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Melmevo.AutoUpdate.Domain;

namespace Melmevo.AutoUpdate.Wpf;

/// <summary>
/// Implementation of <see cref="IUpdateDialogService"/> that drives the
/// WPF <see cref="UpdaterView"/> through the standard <see cref="UpdaterViewModel"/>.
/// </summary>
public sealed class UpdateDialogService : IUpdateDialogService
{
    private readonly IUpdateService _updateService;

    public UpdateDialogService(IUpdateService updateService)
    {
        _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
    }

    /// <inheritdoc />
    public async Task<UpdateCheckResult> CheckAndPromptAsync(
        Window owner,
        CancellationToken cancellationToken,
        bool showWhenUpToDate = false)
    {
        // A new instance per call, so no state carries over between checks.
        var viewModel = new UpdaterViewModel(_updateService);

        // Progress captures the current synchronization context when created, so OnEvent runs on
        // the UI thread; ConfigureAwait(true) keeps the window creation below on that thread too.
        var plan = await _updateService
            .CheckAsync(new Progress<UpdateEvent>(viewModel.OnEvent), cancellationToken)
            .ConfigureAwait(true);

        // Nothing to do and the caller doesn't want to surface the dialog — bail.
        if (!plan.HasUpdates && !showWhenUpToDate)
        {
            // No window is shown in this case, so the view model's state is simply discarded.
            return new UpdateCheckResult(HadUpdates: false, InstallOutcome: null);
        }

        var window = new UpdaterView
        {
            Owner = owner,
            DataContext = viewModel,
        };

        // The view subscribes to ViewModel.RequestClose and calls Close()
        // itself, so ShowDialog returns when the user dismisses (or an
        // automatic close fires).
        window.ShowDialog();

        // If the user asked for an install that hasn't produced an outcome
        // yet, apply the bundle now.
        if (viewModel.InstallRequested && viewModel.Bundle != null && viewModel.Outcome == null)
        {
            // Runs after the window has closed; progress still reaches the view model, but nothing
            // displays it.
            var outcome = await _updateService
                .ApplyAsync(
                    viewModel.Bundle,
                    new Progress<UpdateEvent>(viewModel.OnEvent),
                    cancellationToken)
                .ConfigureAwait(true);

            return new UpdateCheckResult(
                HadUpdates: plan.HasUpdates,
                InstallOutcome: outcome);
        }

        // Outcome is null when the user skipped or dismissed without installing.
        return new UpdateCheckResult(
            HadUpdates: plan.HasUpdates,
            InstallOutcome: viewModel.Outcome);
    }
}
