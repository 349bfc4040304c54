/*
 * Gives services a shared parameterless Initialize method; several service contracts here extend
 * it.
 */
namespace CircuitToolsV3.Interfaces.Services;

public interface IInitializeService
{
    void Initialize();
}
