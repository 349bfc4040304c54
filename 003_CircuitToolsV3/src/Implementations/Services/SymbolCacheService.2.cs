/*
 * Sets up a local debug symbol cache for the running program. ConfigureSymbolCache returns early
 * unless a marker file exists under the common application data folder. Otherwise it makes sure
 * the cache folder exists, refreshes the symbol file only when versionChanged is true, and points
 * _NT_SYMBOL_PATH at that folder.
 */
using CircuitToolsV3.Interfaces.Services;
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Services
{
    internal class SymbolCacheService : ISymbolCacheConfigurer
    {
        private static string GetOrCreateSymbolCachePath()
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ExampleVendor", "Circuit Tools V3", "Symbols");
            // CreateDirectory does nothing if the folder already exists, so this is fine to call
            // on every start.
            Directory.CreateDirectory(path);
            return path;
        }

        private static void CopySymbolFile(string symbolCachePath)
        {
            if (!Network.InternetAvailable())
            {
                return;
            }

            var exePath = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(exePath))
            {
                return;
            }

            var buildNumber = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).FilePrivatePart;
            if (buildNumber == 0)   // Source built
            {
                return;
            }

            var pdbFullPath = $@"\\buildserver.example\workspace\Libraries\Obfuscated\Circuit Tools\Circuit Tools 3\\" +
                              buildNumber + "\\" +
                              "CircuitToolsV3.pdb";

            if (File.Exists(pdbFullPath))
            {
                // Overwriting replaces any symbol file left by an earlier build with the one that
                // matches this build number.
                File.Copy(pdbFullPath, Path.Combine(symbolCachePath, "CircuitToolsV3.pdb"), overwrite: true);
            }
        }

        public void ConfigureSymbolCache(bool versionChanged)
        {
            // The symbol cache is only configured when this flag file exists.
            var flagFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ExampleVendor", "Circuit Tools V3", "CustomUpdateUrl.txt");

            if (!File.Exists(flagFile))
            {
                return;
            }

            var symbolCachePath = GetOrCreateSymbolCachePath();
            if (versionChanged)
            {
                CopySymbolFile(symbolCachePath);
            }

            // This sets the variable only in the current process's environment, not in the machine
            // or user settings.
            Environment.SetEnvironmentVariable("_NT_SYMBOL_PATH", symbolCachePath ?? "");
        }
    }
}
