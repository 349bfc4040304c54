/*
 * Reports the installed circuit database's version to the inventory. It reads the version
 * attribute from the root element of the database XML file in the shared application-data folder.
 * A missing file is reported as version 0.0. A file that cannot be read, a root element with
 * another name, or a version that does not parse is logged and leaves the builder's Application
 * value as it was.
 */
using System.IO;
using System.Xml.Linq;
using Melmevo.AutoUpdate.Domain;
using Melmevo.AutoUpdate.Inventory;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Classes.AutoUpdate;

internal sealed class CircuitDatabaseVersionScanner : IInventoryScanner
{
    /// <summary>
    /// Matches AutoUpdateProducts.CircuitDatabaseProgramDataFolder, so the scanner reads from the
    /// folder that the database's product definition installs into.
    /// </summary>
    private const string DatabaseFolderName = "Start Finish DataBase";
    private const string DatabaseFileName = "StartFinishDataBase.xml";
    private const string RootElementName = "MelmevoStartFinishDatabase";
    private const string VersionAttributeName = "version";

    public Task ContributeAsync(ProductDefinition product, InventoryBuilder builder, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(builder);

        string databaseFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Melmevo",
            DatabaseFolderName,
            DatabaseFileName);

        if (!File.Exists(databaseFilePath))
        {
            builder.Application = new Version(0, 0);
            return Task.CompletedTask;
        }

        try
        {
            XDocument document = XDocument.Load(databaseFilePath);
            // A root element with another local name yields null, which Version.TryParse rejects,
            // so the log line then shows an empty version between the quotes.
            string? versionString = document.Root?.Name.LocalName == RootElementName
                ? document.Root?.Attribute(VersionAttributeName)?.Value
                : null;

            if (Version.TryParse(versionString, out Version? version))
            {
                builder.Application = version;
            }
            else
            {
                RLLogger.GetLogger().LogShortMessage(
                    $"CircuitDatabaseVersionScanner: could not parse '{versionString}' as Version from {databaseFilePath}");
            }
        }
        catch (Exception ex)
        {
            // Load and parse failures are logged rather than thrown, so a damaged database file
            // does not stop the inventory scan.
            RLLogger.GetLogger().LogException(ex);
        }

        return Task.CompletedTask;
    }
}
