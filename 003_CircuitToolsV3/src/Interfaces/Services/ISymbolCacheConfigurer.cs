/*
 * Declares one internal method that configures a symbol cache, given whether the version changed.
 */
using Melmevo.DataSource;
using Melmevo.FileRoutines;

namespace CircuitToolsV3.Interfaces.Services
{
    internal interface ISymbolCacheConfigurer
    {
        void ConfigureSymbolCache(bool versionChanged);
    }
}
