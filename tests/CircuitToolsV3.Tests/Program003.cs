// Lap timing keeps its gates in a process-wide Global; the tests take turns with it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CircuitToolsV3.Tests
{
    /// <summary>
    /// FileService is given no general settings model: GeneralSettingsModel has WPF-typed properties
    /// (WindowState) and cannot load on Linux, and the paths tested here do not read it.
    /// </summary>
    internal static class Program003
    {
        public static string TrackVbo { get; } = Path.Combine(AppContext.BaseDirectory, "Data", "track.vbo");

        /// <summary>A new settings folder under the temporary folder.</summary>
        public static string NewFolder() => Directory.CreateTempSubdirectory("ct3-").FullName;
    }
}
