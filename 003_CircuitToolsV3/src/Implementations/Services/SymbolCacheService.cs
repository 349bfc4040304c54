/*
 * Points this process's _NT_SYMBOL_PATH at a local symbols folder under the machine-wide
 * application data folder. This happens only on machines that have a CustomUpdateUrl.txt file in
 * that folder. ConfigureSymbolCache creates the symbols folder and, when versionChanged is true,
 * first copies the matching pdb into it from the build share.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Melmevo.Core;
using CircuitToolsV3.Interfaces.Services;

namespace CircuitToolsV3.Implementations.Services;

internal class SymbolCacheService : ISymbolCacheService
{
    private const string UncBuildPath = @"\\build.example\workspace\Libraries\Obfuscated\Circuit Tools\Circuit Tools 3\";

    private static string GetSymbolCacheFolder()
    {
        var commonApp = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var symbolCachePath = Path.Combine(commonApp, "Contoso", "Circuit Tools V3", "Symbols");
        Directory.CreateDirectory(symbolCachePath);
        return symbolCachePath;
    }

    private static void CopyPdbToSymbolCache(string symbolCachePath)
    {
        if (!Network.InternetAvailable()) { return;}
        var startingExecutablePath = Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrEmpty(startingExecutablePath)) { return; }
        var startExePatchInt = FileVersionInfo.GetVersionInfo(startingExecutablePath!).FilePrivatePart;
        if (startExePatchInt == 0) { return; }
        var pdbPath = $@"{UncBuildPath}\{startExePatchInt}\CircuitToolsV3.pdb";
        if (!File.Exists(pdbPath)) { return; }
        File.Copy(pdbPath, Path.Combine(symbolCachePath, "CircuitToolsV3.pdb"), true);
    }
        
    public void ConfigureSymbolCache(bool versionChanged)
    {
        var commonApp = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var customUrlPath = Path.Combine(commonApp, "Contoso", "Circuit Tools V3", "CustomUpdateUrl.txt");
        
        if (!File.Exists(customUrlPath)) { return; }
        
        var symbolCachePath = GetSymbolCacheFolder();
        
        if (versionChanged)
        {
            CopyPdbToSymbolCache(symbolCachePath);
        }

        // The variable applies to this process only, and it is set even when no pdb was copied.
        Environment.SetEnvironmentVariable("_NT_SYMBOL_PATH", symbolCachePath);
    }
}
