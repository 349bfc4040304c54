using CircuitToolsV3.Interfaces.Classes;
using Melmevo.FileRoutines.MelmevoDataFile;

namespace CircuitToolsV3.Interfaces.Services;

/// <summary>
/// Provides a thread-safe abstraction for accessing and managing <see cref="ParsedData"/> used within your dataset.
/// This service is responsible for retrieving, caching, and removing VBO/VBOX files used in the application.
///
/// On first load, if the parsed data is not already cached, this class will trigger the loading and parsing of a `.vbo` or `.vbox` file using <see cref="Melmevo.FileRoutines.Win.MelmevoFileDialog.LoadFile"/>
///
/// It is essential to **carefully manage object lifetimes** in this service to prevent memory leaks.
/// Although the data is loaded on demand and not preloaded at startup, the internal list or cache must
/// still be managed explicitly. Items are only added when first accessed, and they **will remain cached in memory**
/// unless <see cref="Remove(string)"/> is called.
///
/// ⚠️ Retaining files in memory can cause significant memory bloat over time, especially if:
/// - Large files are repeatedly loaded but never removed
/// - The number of open files grows during long-running sessions
///
/// ✅ It is the responsibility of the consuming code to call <see cref="Remove(string)"/> once a file is no longer needed.
///    This will allow garbage collection of the associated <see cref="ParsedData"/> object.
///
/// This service is necessary to decouple `.vbo` and `.vbox` file loading and parsing from both the
/// Avalon Docking framework (which does not support MVVM data contexts) and document-type/data model conflicts.
///
/// The timestamp of the file is used to help determine modification or freshness
///
/// All access and mutation of the internal data store is synchronised to ensure thread-safe access
/// when used in multithreaded or UI-bound environments.
/// </summary>
public interface IDataService
{
    /// <summary>
    /// Gets a ParsedData from the DataService
    /// </summary>
    /// <param name="filename">The filename to get from the DataService</param>
    /// <param name="iFailureMessage">If a file cannot be parsed then return a failure message</param>
    /// <returns>ParsedData if it exists, otherwise it will attempt to load it from the file system</returns>
    ParsedData Get(string filename, out IFailureMessage? iFailureMessage);

    /// <summary>
    /// Removes the specified parsed data from the cached list.
    /// </summary>
    /// <param name="filename">The filename to remove from the DataService</param>
    void Remove(string filename);

    /// <summary>
    /// Gets the index of a parsed data from our cached list.
    /// </summary>
    /// <param name="keyValue">The key to look up.</param>
    int GetIndex(string keyValue);
}
