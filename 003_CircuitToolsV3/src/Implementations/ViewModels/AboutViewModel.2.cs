/*
 * Supplies the About page with font sizes and three display strings: the application version, the
 * circuit database version and the LibVLC version. The version strings are built by static helpers
 * called from field initializers, so each construction reads the entry assembly file and queries
 * the Ioc.Default container before any constructor code runs. Every setter goes through
 * SetProperty, which raises PropertyChanged only when the value actually changes.
 */
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.ComponentModel;
using LibVLCSharp.Shared;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace CircuitToolsV3.Implementations.ViewModels
{
    /// <summary>
    /// View model for the About page.
    /// </summary>
    public class AboutViewModel : ObservableObject, IAboutViewModel, IFontSize
    {
        #region Properties

        #region From IFontSize

        private double fontSizeBackingField;

        public double FontSize
        {
            get => fontSizeBackingField;
            set => SetProperty(ref fontSizeBackingField, value);
        }

        private double fontSizeLargeBackingField;

        public double FontSizeLarge 
        {
            get => fontSizeLargeBackingField;
            set => SetProperty(ref fontSizeLargeBackingField, value);
        }

        #endregion

        /// <summary>
        /// Field initializers run in declaration order. The application version comes first.
        /// ICircuitService is resolved next through GetRequiredService, which throws if that
        /// service isn't registered. LibVLC comes last and falls back to text instead of throwing.
        /// </summary>
        private string versionStringBackingField = GetVersionString();

        private string circuitDatabaseVersionBackingField = GetCircuitDatabaseVersion();

        private string libVlcVersionBackingField = GetLibVlcVersion();

        public string VersionString
        {
            get => versionStringBackingField;
            set => SetProperty(ref versionStringBackingField, value);
        }

        public string CircuitDatabaseVersionString
        {
            get => circuitDatabaseVersionBackingField;
            set => SetProperty(ref circuitDatabaseVersionBackingField, value);
        }

        public string LibVlcVersionString
        {
            get => libVlcVersionBackingField;
            set => SetProperty(ref libVlcVersionBackingField, value);
        }

        #endregion

        #region Private Methods

        private static string GetVersionString()
        {
            // Fallback result, returned when neither the file version nor the product version can
            // be read or parsed.
            string returnString = FormatVersionString(new Version(65535, 65535, 65535, 65535));
            // The null-conditional covers a missing entry assembly. A null or empty Location, or a
            // file that isn't on disk, returns the fallback.
            string path = Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return returnString;
            }

            Version version;

            // A null FileVersion becomes an empty string, which TryParse rejects, so control moves
            // on to the product version.
            var fileVersion = FileVersionInfo.GetVersionInfo(path).FileVersion ?? string.Empty;
            // MSBuild will update the version numbers with a * symbol so substitute it out for 0
            fileVersion = fileVersion.Replace('*', '0');
            if (Version.TryParse(fileVersion, out version))
            {
                return FormatVersionString(version);
            }

            var productVersion = FileVersionInfo.GetVersionInfo(path).ProductVersion ?? string.Empty;
            productVersion = productVersion.Replace('*', '0');
            // The productVersion contains the commit hash and branch, so strip them out
            var index = productVersion.IndexOf('+');
            if (index > -1)
            {
                productVersion = productVersion[..index] + ".0";
            }

            if (!Version.TryParse(productVersion, out version))
            {
                return returnString;
            }

            return FormatVersionString(version);
        }

        private static string GetCircuitDatabaseVersion()
        {
            var circuitService = IServiceHelper.GetService<ICircuitService>();
            var circuitDatabaseVersion = circuitService.GetCircuitDatabaseVersionString();
            return circuitDatabaseVersion;
        }

        private static string GetLibVlcVersion()
        {
            return CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.GetService<LibVLC>()?.Version ?? "Not known";
        }

        internal static string FormatVersionString(Version versionToWrap)
        {
            return $"{Resources.Version} {versionToWrap} {Resources.AppReleaseType}";
        }

        #endregion
    }
}
