namespace Melmevo.AutoUpdate.Domain;

/// <summary>
/// Result of invoking a package handler for a single package.
/// </summary>
/// <param name="Package">Package this outcome relates to.</param>
/// <param name="Success">True when the handler completed successfully.</param>
/// <param name="RequiresRestart">True when the host application must be restarted for the change to take effect.</param>
/// <param name="Error">Populated when <see cref="Success"/> is false.</param>
public sealed record HandlerOutcome(
    Package Package,
    bool Success,
    bool RequiresRestart,
    AutoUpdateError? Error = null);
