/*
 * Backs the About view with three version strings: the application's, the circuit database's and
 * LibVLC's. It also holds two font sizes. The version strings are worked out once, by field
 * initialisers, when the view model is built, and are not refreshed later. The application version
 * comes from the entry assembly's file version, falling back to its product version and then to a
 * fixed placeholder. The LibVLC version is taken from the loaded library when one is ready, and
 * otherwise read from the DLL on disk.
 */
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;

using CommunityToolkit.Mvvm.ComponentModel;

using CommunityToolkit.Mvvm.DependencyInjection;

using System.Diagnostics;
using System.IO;
using System.Reflection;

using System.Windows;

using CircuitToolsV3.Implementations.Classes;

using Version = System.Version;

namespace CircuitToolsV3.Implementations.ViewModels;

public class AboutViewModel : ObservableObject, IAboutViewModel, IFontSize
{
    /// <summary>
    /// Neither font size is initialised here, so both stay 0 until something sets them.
    /// </summary>
    private double fontSizeBackingField;
    private double fontSizeLargeBackingField;

    public double FontSize
    {
        get => fontSizeBackingField;
        set => SetProperty(ref fontSizeBackingField, value);
    }

    public double FontSizeLarge
    {
        get => fontSizeLargeBackingField;
        set => SetProperty(ref fontSizeLargeBackingField, value);
    }

    private static string GetApplicationVersion()
    {
        // The fallback for every failure path reads as version 65535.65535.65535.65535, which is
        // the largest value ushort allows in each part.
        var versionStringAsWrapped = FormatVersion(new(ushort.MaxValue, ushort.MaxValue, ushort.MaxValue, ushort.MaxValue));
        var entryAssemblyLocation = Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrEmpty(entryAssemblyLocation) || !File.Exists(entryAssemblyLocation))
        {
            return versionStringAsWrapped;
        }

        // Any '*' wildcard is read as 0, so "3.1.*" parses as 3.1.0. A missing FileVersion becomes
        // an empty string, which fails to parse and falls through to ProductVersion.
        if (System.Version.TryParse((FileVersionInfo.GetVersionInfo(entryAssemblyLocation).FileVersion ?? string.Empty).Replace('*', '0'), out var version))
        {
            return FormatVersion(version);
        }

        var productVersion = FileVersionInfo.GetVersionInfo(entryAssemblyLocation).ProductVersion ?? string.Empty;
        productVersion = productVersion.Replace('*', '0');
        var metadataIndex = productVersion.IndexOf('+');
        if (metadataIndex > -1)
        {
            productVersion = productVersion.Substring(0, metadataIndex) + ".0";
        }
        if (!System.Version.TryParse(productVersion, out version))
        {
            return versionStringAsWrapped;
        }

        return FormatVersion(version);
    }

    private static string GetCircuitDatabaseVersion() => IServiceHelper.GetService<ICircuitService>().GetCircuitDatabaseVersionString();

    private static string GetLibVlcVersion()
    {
        var lazyLibVlc = Ioc.Default.GetService<LazyLibVLC>();
        // The version reported by LazyLibVLC is used only when that service is registered and
        // already initialised; otherwise the DLL's file version is read, so showing this dialog
        // does not need LibVLC to be loaded.
        return lazyLibVlc is not { IsInitialized: true } ? GetLibVlcVersionFromFile() : (lazyLibVlc.Version ?? Resources.NotKnown);
    }

    internal static string FormatVersion(Version versionToWrap)
    {
        return $"{Resources.Version} {versionToWrap}";
    }

    private static string GetLibVlcVersionFromFile()
    {
        try
        {
            // The DLL is looked for under libvlc\win-x64 beside the entry assembly.
            var codebase = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);
            if (string.IsNullOrEmpty(codebase))
            {
                return Resources.NotKnown;
            }
            var fullPath = Path.Combine(codebase, @"libvlc\win-x64\libvlc.dll");

            if (!File.Exists(fullPath))
            {
                return Resources.NotFound;
            }
            return FileVersionInfo.GetVersionInfo(fullPath).FileVersion?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? Resources.NotKnown;
        }
        catch
        {
            return Resources.NotKnown;
        }
    }

    public string VersionString { get => versionStringBackingField; set => SetProperty(ref versionStringBackingField, value); }
    public string CircuitDatabaseVersionString { get => circuitDatabaseVersionBackingField; set => SetProperty(ref circuitDatabaseVersionBackingField, value); }
    public string LibVlcVersionString { get => libVlcVersionBackingField; set => SetProperty(ref libVlcVersionBackingField, value); }

    /// <summary>
    /// These initialisers run during construction, so the circuit service must already be
    /// registered; otherwise GetRequiredService throws and the view model cannot be created.
    /// </summary>
    private string versionStringBackingField = GetApplicationVersion();
    private string circuitDatabaseVersionBackingField = GetCircuitDatabaseVersion();
    private string libVlcVersionBackingField = GetLibVlcVersion();
}
