using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

// Lap timing keeps its gates in a process-wide Global; the tests take turns with it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CircuitToolsV3.Tests
{
    /// <summary>
    /// The program's container as App.ConfigureServices fills it, for the classes that load on Linux.
    /// GeneralSettingsModel (WindowState fields), CircuitModel (a List of WPF Point) and the view
    /// models hold WPF types, so they are not registered; the services under test get null for them
    /// where the path under test does not use them.
    /// </summary>
    internal static class Program003
    {
        static Program003()
        {
            var services = new ServiceCollection();
            services.AddTransient<ILapModel, LapModel>();
            services.AddTransient<ISampleModel, SampleModel>();
            services.AddTransient<ISessionModel, SessionModel>();
            services.AddTransient<IFailureMessage, FailureMessage>();
            services.AddSingleton<ICircuitService, CircuitService>();
            Ioc.Default.ConfigureServices(services.BuildServiceProvider());
        }

        public static string TrackVbo { get; } = Path.Combine(AppContext.BaseDirectory, "Data", "track.vbo");

        /// <summary>A new settings folder under the temporary folder.</summary>
        public static string NewFolder() => Directory.CreateTempSubdirectory("ct3-").FullName;
    }
}
