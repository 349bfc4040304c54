namespace Melmevo.AutoUpdate;

using Domain;

/// <summary>
/// Thrown by <see cref="UpdateService"/> after it has reported <see cref="UpdateEvent.Failed"/>;
/// carries the same <see cref="AutoUpdateError"/>.
/// </summary>
public sealed class AutoUpdateException(AutoUpdateError error) : Exception(error.Message, error.Inner)
{
    public AutoUpdateError Error { get; } = error;
}
