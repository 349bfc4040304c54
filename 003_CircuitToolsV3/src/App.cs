/*
 * Starts the desktop application in a fixed order: culture, logging, the dependency container,
 * render mode, XAML components, service initialisation, the data file association and settings,
 * then a culture broadcast. The constructor does this setup before any window exists, and
 * OnStartup then decides whether this process keeps running or passes its launch arguments to an
 * instance that is already open. Most types are resolved from the service provider built in
 * ConfigureServices, so lookups made before that call cannot succeed. Each startup phase is timed,
 * and only the slow ones are written to the log.
 */
namespace CircuitToolsV3
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Windows;
    using CircuitToolsV3.Implementations.Classes;
    using CircuitToolsV3.Implementations.Messages;
    using CircuitToolsV3.Implementations.Models;
    using CircuitToolsV3.Implementations.Services;
    using CircuitToolsV3.Implementations.ViewModels;
    using CircuitToolsV3.Interfaces.Classes;
    using CircuitToolsV3.Interfaces.Models;
    using CircuitToolsV3.Interfaces.Services;
    using CircuitToolsV3.Interfaces.ViewModels;
    using CommunityToolkit.Mvvm.DependencyInjection;
    using CircuitToolsV3.Properties;
    using Microsoft.Extensions.DependencyInjection;
    using Melmevo.MapsLibrary;
    using Melmevo.MapsLibrary.Model;
    using Melmevo.Utilities;

    public partial class App : Application
    {
        /// <summary>
        /// Assigned in OnStartup and kept for the life of the application; it is what hands launch
        /// arguments to an already running instance.
        /// </summary>
        private InstanceService? instanceService;

        public App()
        {
            // sw measures the whole constructor, while phaseSw is stopped and restarted by
            // LogPhase after each phase so that it only measures that phase.
            var sw = Stopwatch.StartNew();
            var phaseSw = Stopwatch.StartNew();

            var culture = new CultureInfo("en-GB");
            // Both the formatting culture and the UI culture of the startup thread become en-GB,
            // so dates and numbers are parsed and shown the same way on any machine.
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture = culture;
            // Threads created later get en-GB as their UI culture through this default.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            // Logging is configured first so that the exception handlers and the log file are in
            // place before any later phase can fail.
            this.ConfigureLogging();
            LogPhase(phaseSw, "ConfigureLogging");

            // Localisation is initialised before the services are registered.
            LocalizationService.Instance.Initialize();
            LogPhase(phaseSw, "LocalizationService.Initialize");

            // Builds the container; every later lookup in this constructor resolves from the
            // provider built here.
            this.ConfigureServices();
            LogPhase(phaseSw, "ConfigureServices");

            // Warm up the BackgroundLibVLC singleton before the main view requests it.
            IServiceHelper.GetService<BackgroundLibVLC>();

            // Registering the code pages provider lets Encoding.GetEncoding return legacy code
            // page encodings, which .NET 8 does not provide by default.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // Configure render mode before UI components are created.
            if (!Settings.Default.HardwareAccelerationEnabled)
            {
                System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            }

            // Loads App.xaml; the main view named by StartupUri is opened later, not here.
            InitializeComponent();
            LogPhase(phaseSw, "InitializeComponent");

            // Runs after InitializeComponent, so services that touch application resources during
            // Initialize can find them.
            this.InitializeServices();
            LogPhase(phaseSw, "InitializeServices");

            VboAssociator.Register();
            LogPhase(phaseSw, "VboAssociator.Register");

            // Settings are loaded after every service has been initialised, and before the general
            // settings model is read for its culture just below.
            IServiceHelper.GetService<IFileService>().LoadGeneralSettings();
            LogPhase(phaseSw, "LoadGeneralSettings");

            // Broadcast startup culture so all view models can resolve the correct
            // language when the UI is first initialised.
            IServiceHelper.Send(UiCultureChangedMessage.Create(IServiceHelper.GetService<IGeneralSettingsModel>().Culture));

            sw.Stop();
            RLLogger.GetLogger().LogShortMessage($"[Startup] App constructor completed in {sw.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// Stops the phase timer and logs only phases longer than 50 ms, then restarts it so the
        /// next phase starts from zero. For example, a ConfigureServices phase of 120 ms logs
        /// "[Startup] ConfigureServices: 120ms", while one of 30 ms writes nothing.
        /// </summary>
        private static void LogPhase(Stopwatch sw, string phase)
        {
            sw.Stop();
            if (sw.ElapsedMilliseconds > 50)
                RLLogger.GetLogger().LogShortMessage($"[Startup] {phase}: {sw.ElapsedMilliseconds}ms");
            sw.Restart();
        }

        /// <summary>
        /// A launch without arguments always carries on starting, because an existing instance is
        /// only contacted when there are files to forward. Any exception in this method is logged,
        /// shown to the user, and ends the process with exit code 1.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            try
            {
                // Created on every launch, whether or not there are arguments, and before the
                // check for another instance.
                this.instanceService = new InstanceService();

                // This method will return true if another instance exists and we forward the startup args to it.
                // This new instance will then close.
                // Every launch asks: the first copy takes the mutex and starts the pipe server, so a
                // later copy launched with files can forward them; a later copy without files starts.
                bool shouldShutdown = await this.instanceService.TryActivateExistingInstance(e.Args);

                if (shouldShutdown)
                {
                    // Returns before base.OnStartup, so this process never raises its own Startup
                    // event.
                    this.Shutdown();
                    return;
                }

                // Run before the open request below is sent.
                base.OnStartup(e);

                // If this is the first instance but the app was opened with a .vbo file, send the message to open it.
                if (!shouldShutdown && e.Args.Length != 0)
                {
                    // The whole argument array is sent unchanged, so several files given at launch
                    // arrive in one message.
                    IServiceHelper.Send(FileOpenRequestMessage.Create(e.Args));
                }
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
                // The dialog shows the innermost exception's message, which is usually the root
                // cause rather than a wrapping exception.
                MessageBox.Show(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        CircuitToolsV3.Properties.Resources.Error_StartupFailed_Text,
                        ex.GetBaseException().Message),
                    CircuitToolsV3.Properties.Resources.Error_StartupFailed_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                this.Shutdown(1);
            }
        }

        /// <summary>
        /// Singletons are created once on first resolution and then shared, and transients are new
        /// on every resolution. Per-item types such as laps, sessions and samples are transient,
        /// while the services and most view models are singletons.
        /// </summary>
        private void ConfigureServices()
        {
            var services = new ServiceCollection();

            // Models
            services.AddTransient<IChannelMappingModel, ChannelMappingModel>();
            services.AddTransient<ICircuitModel, CircuitModel>();
            services.AddTransient<ILapModel, LapModel>();
            services.AddSingleton<ILibraryMathsChannelParameters, LibraryMathsChannelsParameters>();
            services.AddSingleton<INamedChannelsModel, NamedChannelsModel>();
            services.AddTransient<IParameterMappingModel, ParameterMappingModel>();
            services.AddTransient<ISampleModel, SampleModel>();
            services.AddTransient<ISessionModel, SessionModel>();
            services.AddSingleton<ISessionsModel, SessionsModel>();
            services.AddSingleton<IGeneralSettingsModel, GeneralSettingsModel>();
            services.AddSingleton<DisplaySettingsModel>();
            services.AddSingleton<IChannelSettingsModel, ChannelSettingsModel>();
            services.AddTransient<ISessionSettingsModel, SessionSettingsModel>();

            // ViewModels
            services.AddSingleton<IAboutViewModel, AboutViewModel>();
            services.AddSingleton<IInsightsViewModel, InsightsViewModel>();
            services.AddSingleton<ITrackReportViewModel, TrackReportViewModel>();
            services.AddSingleton<IFileOpenAndTransferViewModel, FileOpenAndTransferViewModel>();
            // The factory resolves the existing IFileOpenAndTransferViewModel singleton, so both
            // interfaces return the same object; a plain type registration would build a second,
            // separate instance.
            services.AddSingleton<IFileTransferViewModel>(x => x.GetRequiredService<IFileOpenAndTransferViewModel>()); // Required for D&D with MapModel
            services.AddSingleton<IGraphViewModel, GraphViewModel>();
            services.AddTransient<ILapViewModel, LapViewModel>();
            services.AddSingleton<IMainViewModel, MainViewModel>();
            services.AddTransient<IMapDataViewModel, MapDataViewModel>();
            // The full name is needed because the maps library registers its own MapViewModel type
            // further down.
            services.AddSingleton<IMapViewModel, CircuitToolsV3.Implementations.ViewModels.MapViewModel>();
            services.AddSingleton<IMathsChannelsViewModel, MathsChannelsViewModel>();
            services.AddSingleton<IOperationProgressViewModel, OperationProgressViewModel>();
            services.AddSingleton<IReportSettingsViewModel, ReportSettingsViewModel>();
            services.AddSingleton<IReportsViewModel, ReportsViewModel>();
            services.AddSingleton<ISessionsViewModel, SessionsViewModel>();
            services.AddTransient<ISessionViewModel, SessionViewModel>();
            services.AddSingleton<ISettingsViewModel, SettingsViewModel>();
            services.AddTransient<IVideoPlayerViewModel, VideoPlayerViewModel>();
            services.AddSingleton<IVideoViewModel, VideoViewModel>();

            // Services
            services.AddSingleton<IAutoUpdateService, AutoUpdateService>();
            services.AddSingleton<IUpdatePipelineFactory, UpdatePipelineFactory>();
            services.AddSingleton<ICircuitService, CircuitService>();
            services.AddSingleton<ICustomVboOpenDialogueService, CustomVboOpenDialogueService>();
            services.AddSingleton<IDataService, DataService>();
            services.AddSingleton<IInsightsService, InsightsService>();
            services.AddSingleton<VBoxHdLite.IDialogService, DialogService>();
            services.AddSingleton<IExportService, ExportService>();
            services.AddSingleton<IFileService, FileService>();
            services.AddSingleton<IFileTransferService, FileTransferService>();
            services.AddSingleton<IGraphService, GraphService>();
            services.AddSingleton<ILapService, LapService>();
            services.AddSingleton<IMapService, MapService>();
            services.AddSingleton<IMathsChannelService, MathsChannelService>();
            services.AddSingleton<IMessageService, MessageService>();
            services.AddSingleton<IOperationProgressService, OperationProgressService>();
            services.AddSingleton<IPreviewGeneratorService, PreviewGeneratorService>();
            services.AddSingleton<IReportsService, ReportsService>();
            services.AddSingleton<ISectorGenerationService, SectorGenerationService>();
            services.AddSingleton<ISessionService, SessionService>();
            services.AddSingleton<ISettingsService, SettingsService>();
            services.AddSingleton<IStatusService, StatusService>();
            services.AddSingleton<IThemeService, ThemeService>();
            services.AddSingleton<ITrackReportService, TrackReportService>();
            services.AddSingleton<IVideoGenerationService, VideoGenerationService>();
            services.AddSingleton<IVideoService, VideoService>();

            // Classes
            services.AddTransient<Melmevo.WPF.Controls.IExpressionBuilderChannelItem, MathsChannel>();
            services.AddTransient<IFailureMessage, FailureMessage>();
            services.AddSingleton<ILapAlignment, LapAlignment>();
            services.AddTransient<ILapExportSettings, LapExportSettings>();
            services.AddTransient<ILapInfo, LapInfo>();
            services.AddTransient<MathsChannelLibrary>();
            services.AddSingleton<ISectorGenerator, SectorGenerator>();
            services.AddTransient<ISessionFromVboSync, SessionFromVboSync>();
            services.AddTransient<IVideoFileInfo, VideoFileInfo>();
            services.AddTransient<IVideoGenerationSettings, VideoGenerationSettings>();
            services.AddTransient<IMathsChannelsProcessingData, MathsChannelsProcessingData>();
            services.AddSingleton<IVboAnalyser, VboAnalyser>();

            // Melmevo map library configuration
            services.AddSingleton<IMapModel>(x => new Melmevo.MapsLibrary.Model.MapModel() { TileAccessCacheLocation = CircuitToolsV3.Implementations.Classes.AppPaths.MapCacheDirectoryPath });
            services.AddSingleton<Melmevo.MapsLibrary.Service.IApplicationService, Melmevo.MapsLibrary.Win.Service.SimpleWpfApplicationService>();
            services.AddSingleton<Melmevo.MapsLibrary.Service.INetworkService, Melmevo.MapsLibrary.Service.NetworkService>();
            services.AddSingleton<Melmevo.MapsLibrary.Service.IMapUIService, Melmevo.MapsLibrary.Win.Service.GMapNETMapUIService>();
            services.AddSingleton<Melmevo.MapsLibrary.Service.ISearchService, Melmevo.MapsLibrary.Service.SearchService>();
            services.AddSingleton<Melmevo.MapsLibrary.Service.IRouteService, Melmevo.MapsLibrary.Service.RouteService>();
            services.AddSingleton<Melmevo.MapsLibrary.Service.IElevationService, Melmevo.MapsLibrary.Service.ElevationService>();
            services.AddSingleton<Melmevo.MapsLibrary.Service.IMapService, Melmevo.MapsLibrary.Service.MapService>();
            services.AddSingleton<Melmevo.MapsLibrary.Service.IExportService, Melmevo.MapsLibrary.Service.ExportService>();
            services.AddSingleton<Melmevo.MapsLibrary.Win.ViewModels.MapModeSelectionViewModel>();
            services.AddSingleton<Melmevo.MapsLibrary.Win.ViewModels.RoutingModeSelectionViewModel>();
            services.AddSingleton<Melmevo.MapsLibrary.Win.ViewModels.SearchBoxViewModel>();
            services.AddSingleton<Melmevo.MapsLibrary.Win.ViewModels.MapViewModel>();

            // Calls the static overload below, which registers the BackgroundLibVLC singleton that
            // the constructor resolves early.
            ConfigureServices(services);

            var serviceProvider = services.BuildServiceProvider();
            // Publishes the provider through the toolkit's Ioc.Default.
            Ioc.Default.ConfigureServices(serviceProvider);
        }

        /// <summary>
        /// Hooks both the AppDomain unhandled exception event and the WPF dispatcher event before
        /// initialising the logger.
        /// </summary>
        private void ConfigureLogging()
        {
            AppDomain.CurrentDomain.UnhandledException += this.UnhandledException;
            this.DispatcherUnhandledException += (sender, e) =>
            {
                // Only an InvalidOperationException whose stack trace mentions GMapControl is
                // marked handled; every other dispatcher exception stays unhandled and follows the
                // normal WPF crash path.
                if (e.Exception is InvalidOperationException && e.Exception.StackTrace?.Contains(@"GMapControl") == true)
                {
                    // Suppressing to prevent app crash.
                    e.Handled = true;
                }
            };
            var logger = RLLogger.GetLogger();
            logger.AddProvider(new ExceptionSerialization());
            // The log file is kept across runs, and its size is capped at 100 MB.
            logger.Initialize(AppPaths.LogFilePath, clearLogFileOnInitialization: false, maxLogFileSizeMB: 100);
            logger.LogUnhandledExceptions();
            logger.AddSimpleFilters("<OnLogInternal>", "System.XmlSerializers", "No MediaPlayer is set, aborting...");
        }

        /// <summary>
        /// Finds every public interface in this assembly that extends IInitializeService, excluding
        /// that interface itself. It then resolves each one from the container and calls Initialize
        /// on it, so singletons are created and initialised here instead of on first use. The order
        /// follows GetExportedTypes, and no order between services is set up here.
        /// </summary>
        private void InitializeServices()
        {
            // Initialize all services that require initialization.
            var initializers = Assembly.GetExecutingAssembly().GetExportedTypes()
                .Where(e => e.IsInterface && e.IsAssignableTo(typeof(IInitializeService)) && e != typeof(IInitializeService));
            foreach (var type in initializers)
            {
                (IServiceHelper.GetService(type) as IInitializeService)?.Initialize();
            }
        }

        /// <summary>
        /// Exception objects that are not of type Exception are ignored. For real exceptions, the
        /// innermost exception's message and stack trace are logged.
        /// </summary>
        private void UnhandledException(object sender, UnhandledExceptionEventArgs ex)
        {
            if (ex.ExceptionObject is not Exception exception)
            {
                return;
            }

            RLLogger.GetLogger().LogMessage(exception.GetBaseException().Message + Environment.NewLine + exception.GetBaseException().StackTrace);
        }

        /// <summary>
        /// Static overload used by the container setup.
        /// </summary>
        private static void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<BackgroundLibVLC>();
        }
    }
}
