/*
 * Builds the two product definitions the updater works with. One is the running program, installed
 * in the application's base directory. The other is the circuit database, which both installs into
 * and keeps its state in a folder under the all-users application-data folder. Both leave the
 * plugin directory null and each points at its own fixed catalogue address.
 */
using System.IO;
using Melmevo.AutoUpdate.Domain;

namespace CircuitToolsV3.Implementations.Classes.AutoUpdate;

internal static class AutoUpdateProducts
{
    /// <summary>
    /// Serves both as the display name of the program's definition and as the name of its state
    /// subfolder.
    /// </summary>
    public const string CircuitToolsProgramDataFolder = "Circuit Tools V3";
    public const string CircuitDatabaseProgramDataFolder = "Start Finish DataBase";

    private const string CircuitToolsCatalogueUrl = "http://updates.example/Updates/CTV3/Catalogue.xml";
    private const string CircuitDatabaseCatalogueUrl = "http://updates.example/Updates/Circuit Database/CircuitDatabaseCatalogue.xml";

    public static ProductDefinition CircuitTools()
    {
        return new ProductDefinition(
            Id: "CTV3",
            DisplayName: CircuitToolsProgramDataFolder,
            CatalogueUri: new Uri(CircuitToolsCatalogueUrl),
            InstallDirectory: new DirectoryInfo(AppContext.BaseDirectory),
            PluginDirectory: null,
            StateDirectory: new DirectoryInfo(GetProgramDataPath(CircuitToolsProgramDataFolder)));
    }

    /// <summary>
    /// InstallDirectory and StateDirectory are the same folder here, so the database's installed
    /// files and its update state sit side by side.
    /// </summary>
    public static ProductDefinition CircuitDatabase()
    {
        return new ProductDefinition(
            Id: "CircuitDatabase",
            DisplayName: "Circuit Database",
            CatalogueUri: new Uri(CircuitDatabaseCatalogueUrl),
            InstallDirectory: new DirectoryInfo(GetProgramDataPath(CircuitDatabaseProgramDataFolder)),
            PluginDirectory: null,
            StateDirectory: new DirectoryInfo(GetProgramDataPath(CircuitDatabaseProgramDataFolder)));
    }

    /// <summary>
    /// Joins CommonApplicationData, a fixed vendor folder name and subFolder; the directory is only
    /// named here, not created.
    /// </summary>
    private static string GetProgramDataPath(string subFolder)
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Melmevo",
            subFolder);
    }
}
