/*
 * Builds the plug-in's object graph once, in the constructor: settings from a file in the host's
 * settings folder, one PhenomMicroscopeManager shared by the other managers and every view-model,
 * and one TileLayerDataCache shared by the managers, the panels and, through MapsServices, the
 * jobs. StartAsync runs afterwards to connect at start-up, either to the saved default instrument
 * or through the connect dialog. The Create methods at the end build a new view-model on each call
 * for the given layer or template, each wired to these same shared instances.
 */
using System.IO;
using System.Threading.Tasks;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Autofunctions;
using Maps.Plugin.Phenom.Manager.Eds;
using Maps.Plugin.Phenom.ViewModels;
using Maps.Plugin.Phenom.ViewModels.Tileset_and_templates;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services.Layers.DataCache;
using SystemInterface.IO;

namespace Maps.Plugin.Phenom
{
    /// <summary>
    /// The Phenom plug-in as the MAPS host starts it: it creates the plug-in's classes once and hands the host
    /// the view-models it shows.
    /// </summary>
    public class PhenomPlugin
    {
        private readonly IServiceLocator serviceFactory;
        private readonly IDialogService dialogService;
        /// <summary>
        /// This one cache instance is handed to the managers and panels and registered below, so
        /// parameters edited in a panel are the ones the jobs read.
        /// </summary>
        private readonly TileLayerDataCache<PhenomAcquisitionParameters> tileLayerDataCache = new TileLayerDataCache<PhenomAcquisitionParameters>();
        private readonly MicroscopeStateViewModel microscopeStateViewModel;

        public PhenomPlugin(IServiceLocator serviceFactory)
        {
            this.serviceFactory = serviceFactory;
            dialogService = serviceFactory.GetService<IDialogService>();
            var configurationProvider = serviceFactory.GetService<IConfigurationProvider>();

            // The settings live in "Phenom.settings" inside the host's settings folder.
            Settings = new PhenomSettings(Path.Combine(configurationProvider.SettingsFolder, "Phenom.settings"));
            // The microscope manager is created first because the instruments, tile layer and live
            // imaging managers all take it.
            MicroscopeManager = new PhenomMicroscopeManager(tileLayerDataCache);
            InstrumentsManager = new PhenomInstrumentsManager(MicroscopeManager, Settings);
            TileLayerManager = new PhenomTileLayerManager(MicroscopeManager, tileLayerDataCache);
            AutoFunctionsManager = new AutoFunctionsManager();
            LiveImagingSource = new PhenomLiveImagingSource(MicroscopeManager, serviceFactory.GetService<IViewerObjectsService>());

            // The jobs reach the microscope, the tile layers' parameters and the auto-functions through the host's registry
            MapsServices.Register(MicroscopeManager);
            // The explicit type argument registers the cache under the interface, not under its
            // concrete class.
            MapsServices.Register<ITileLayerDataCache<PhenomAcquisitionParameters>>(tileLayerDataCache);
            MapsServices.Register(AutoFunctionsManager);
            microscopeStateViewModel = new MicroscopeStateViewModel(MicroscopeManager, InstrumentsManager, serviceFactory.GetService<IJobDirector>());

            MainMenu = new PhenomMainMenuViewModel(MicroscopeManager, InstrumentsManager, Settings, serviceFactory);
            Toolbar = new ToolbarViewModel(MicroscopeManager, LiveImagingSource, serviceFactory);
            ViewerContextMenu = new ViewerContextMenuViewModel(MicroscopeManager, TileLayerManager, serviceFactory, new DirectoryWrap(),
                new PhenomEdsDataStorageService(configurationProvider));
            LayerTreeTileLayerContextMenu = new LayerTreeTileLayerContextMenuViewModel(MicroscopeManager, TileLayerManager, tileLayerDataCache, serviceFactory);
            SettingsPage = new PhenomSettingsViewModel(Settings, dialogService);
            MicroscopeControl = new MicroscopeControlViewModel(MicroscopeManager);
        }

        public PhenomSettings Settings { get; }
        public PhenomMicroscopeManager MicroscopeManager { get; }
        public PhenomInstrumentsManager InstrumentsManager { get; }
        public PhenomTileLayerManager TileLayerManager { get; }
        public AutoFunctionsManager AutoFunctionsManager { get; }
        public PhenomLiveImagingSource LiveImagingSource { get; }

        public PhenomMainMenuViewModel MainMenu { get; }
        public ToolbarViewModel Toolbar { get; }
        public ViewerContextMenuViewModel ViewerContextMenu { get; }
        public LayerTreeTileLayerContextMenuViewModel LayerTreeTileLayerContextMenu { get; }
        public PhenomSettingsViewModel SettingsPage { get; }
        public MicroscopeControlViewModel MicroscopeControl { get; }

        /// <summary>
        /// Honours the startup choice: offline connects to nothing; with a default instrument it connects to it;
        /// otherwise, or when that fails, the connect dialog shows.
        /// </summary>
        public async Task StartAsync()
        {
            // Starting offline skips both the connection and the dialog.
            if (Settings.StartOffline)
            {
                return;
            }

            var defaultInstrument = Settings.DefaultPhenomInstrument;
            // Reconnects with the saved user and no password; reconnect keeps the instrument as
            // the default, and remember is false because it is already stored.
            if (defaultInstrument != null && InstrumentsManager.ConnectToPhenom(defaultInstrument, defaultInstrument.User, null, true, false))
            {
                return;
            }

            // With no default, or when the instrument refuses, the network is searched first so
            // the dialog lists what was found.
            await InstrumentsManager.FindPhenomInstruments();
            dialogService.ShowCustomContentDialog("Connect to Phenom", new PhenomConnectViewModel(InstrumentsManager, Settings));
        }

        public Aldalix.ViewModels.TileSetEditViewModel CreateTileSetPanel(ITileLayer tileLayer)
        {
            // The panel edits the layer's tile HFW, the tile set's field width, and warns from the parameters' Hfw
            tileLayerDataCache.GetParameters(tileLayer).Hfw = tileLayer.TileHfw.Meters;
            // Each call builds a new panel over the shared microscope manager, tile layer manager
            // and cache.
            return new Aldalix.ViewModels.TileSetEditViewModel(MicroscopeManager, TileLayerManager, serviceFactory, tileLayer, tileLayerDataCache);
        }

        public TileSetTemplateViewModel CreateTemplatePanel(ITileSetTemplate tileSetTemplate)
        {
            return new TileSetTemplateViewModel(tileSetTemplate, MicroscopeManager, TileLayerManager, serviceFactory);
        }

        public TileSetAutofunctionsViewModel CreateAutoFunctionsPanel(ITileLayer tileLayer)
        {
            // The panel shares the AutoFunctionsManager registered in the constructor, so it and
            // the jobs use the same instance.
            return new TileSetAutofunctionsViewModel(tileLayer, tileLayerDataCache, MicroscopeManager, serviceFactory.GetService<ILayerLockService>(),
                serviceFactory.GetService<ILicenseService>(), serviceFactory.GetService<IWorkflowService>(), AutoFunctionsManager);
        }

        public EdsSetupTabControlViewModel CreateEdsTab(ITileLayer tileLayer)
        {
            // The EDS tab gets the shared cache and the host's acquisition and processing job
            // directors from the service locator.
            return new EdsSetupTabControlViewModel(MicroscopeManager, tileLayer, tileLayerDataCache, serviceFactory.GetService<IAcquisitionJobDirector>(),
                serviceFactory.GetService<IProcessingJobDirector>(), serviceFactory.GetService<DialogFactoryService.IDialogFactoryService>(),
                dialogService, serviceFactory.GetService<ILicenseService>());
        }
    }
}
