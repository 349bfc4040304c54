namespace Melmevo.AutoUpdate.Domain;

/// <summary>
/// Result of invoking a package handler for a single package.
/// </summary>
/// <param name="Package">Package this outcome relates to.</param>
/// <param name="Success">True when the handler completed successfully.</param>
/// <param name="RestartPending">True when the host application must be restarted for the change to take effect.</param>
/// <param name="Error">Populated when <see cref="Success"/> is false.</param>
public sealed record HandlerOutcome(
    Package Package,
    bool Success,
    bool RestartPending,
    AutoUpdateError? Error = null)
{
    /// <summary>The same as <see cref="RestartPending"/>, under the name InstallOutcome and hosts read.</summary>
    public bool RequiresRestart => RestartPending;
}
