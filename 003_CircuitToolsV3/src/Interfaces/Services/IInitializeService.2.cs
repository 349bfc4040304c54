namespace CircuitToolsV3.Interfaces.Services;

/// <summary>
/// Must be initialized from constructor
/// </summary>
public interface IInitializeService
{
    void Initialize();
}
