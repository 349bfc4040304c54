/*
 * Configures the symbol cache; one flag tells it whether the version changed.
 */
namespace CircuitToolsV3.Interfaces.Services
{
    /// <summary>
    /// Configures the symbol cache.
    /// </summary>
    internal interface ISymbolCacheService
    {
        void ConfigureSymbolCache(bool versionChanged);
    }
}
