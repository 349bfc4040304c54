namespace Melmevo.AutoUpdate.Domain;

/// <summary>Category of a package, which decides the handler that installs it.</summary>
public enum PackageKind
{
    /// <summary>The application installer (MSI).</summary>
    Application,
    /// <summary>A plugin DLL copied into the plugin directory.</summary>
    Plugin,
    /// <summary>A settings file deployed beside the product's data.</summary>
    SettingsFile,
    /// <summary>Short name of <see cref="Application"/>.</summary>
    App = Application,
}
