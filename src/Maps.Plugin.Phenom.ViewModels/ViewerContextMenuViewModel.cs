/*
 * Drives the viewer's context menu for the Phenom plugin: a snapshot at a stage position passed as
 * the command parameter, previews of the queued corner, edge or selected tiles of the current
 * layer, and opening the EDS data folder of the first current tile. CanExecute for each command
 * reads live state from the microscope manager, system lock, job director, current project and
 * selection. Changes to that state are marshalled through the dispatcher to UpdateState, which
 * re-raises CanExecuteChanged and PreviewsVisible. Snapshots and previews are built as jobs and
 * passed to PreemptJob, and failures are logged and shown in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Eds;
using Maps.Plugin.Phenom.Manager.Jobs;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;
using PhenomWorld.Net;
using SystemInterface.IO;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class ViewerContextMenuViewModel : ViewModelBase
    {
        private readonly PhenomMicroscopeManager microscopeManager;
        private readonly PhenomTileLayerManager tileLayerManager;
        private readonly IDispatcherService dispatcherService;
        private readonly ISystemLockService systemLockService;
        private readonly IJobDirector jobDirector;
        private readonly IApplicationService applicationService;
        private readonly ISelectionService selectionService;
        private readonly IDirectory directoryWrapper;
        private readonly IConfigurationProvider configurationProvider;
        private readonly IPhenomEdsDataStorageService phenomEdsDataStorageService;
        private readonly DialogService.IDialogService dialogService;
        private readonly IMixedLoggingService loggingService;

        /// <summary>
        /// microscopeManager may be null. In that case snapshots are hidden, the microscope events
        /// are not hooked, and IsSystemReady stays false, which disables every command except
        /// opening the data folder.
        /// </summary>
        public ViewerContextMenuViewModel(PhenomMicroscopeManager microscopeManager, PhenomTileLayerManager tileLayerManager,
            IServiceLocator serviceFactory, IDirectory directoryWrapper, IPhenomEdsDataStorageService phenomEdsDataStorageService)
        {
            this.microscopeManager = microscopeManager;
            this.tileLayerManager = tileLayerManager;
            this.directoryWrapper = directoryWrapper;
            this.phenomEdsDataStorageService = phenomEdsDataStorageService;
            dispatcherService = serviceFactory.GetService<IDispatcherService>();
            systemLockService = serviceFactory.GetService<ISystemLockService>();
            jobDirector = serviceFactory.GetService<IJobDirector>();
            applicationService = serviceFactory.GetService<IApplicationService>();

            configurationProvider = serviceFactory.GetService<IConfigurationProvider>();
            selectionService = serviceFactory.GetService<ISelectionService>();
            dialogService = serviceFactory.GetService<DialogService.IDialogService>();
            loggingService = serviceFactory.GetService<IMixedLoggingService>();

            // Fixed at construction, so SnapshotVisible does not follow later connection changes.
            IsPhenomPluginOnline = microscopeManager != null;
            SnapshotVisible = IsPhenomPluginOnline;

            PreviewEdgesCommand = new MapsCommand(_ => PreviewEdges(), CanPreviewEdges, "PreviewEdgesCommand");

            PreviewCornersCommand = new MapsCommand(_ => PreviewCorners(), CanPreviewCorners, "PreviewCornersCommand");

            PreviewTilesCommand = new MapsCommand(_ => PreviewSelectedTiles(), CanPreviewSelectedTiles, "PreviewTilesCommand"); 

            SnapshotHereCommand = new MapsCommand(param => SnapshotHere((string) param), () => IsSnapshotEnabled,
                "SnapshotHereCommand");

            OpenPhenomDataDirectoryCommand = new MapsCommand(_ => OpenPhenomDataDirectory(), "OpenPhenomDataDirectoryCommand");

            systemLockService.IsLockedChanged += EventHandlerUpdateState;
            if (microscopeManager != null)
            {
                microscopeManager.IsConnectedChanged += EventHandlerUpdateState;
                microscopeManager.CurrentOperationalModeChanged += EventHandlerUpdateState;
            }

            jobDirector.StateChanged += EventHandlerUpdateState;
            applicationService.CurrentProjectChanged += EventHandlerUpdateState;
            selectionService.SelectedTilesChanged += EventHandlerUpdateState;

            // Sets the initial command state without waiting for a first event.
            UpdateState();
        }

        private void EventHandlerUpdateState(object sender, EventArgs eventArgs)
        {
            // BeginInvoke queues the refresh on the dispatcher instead of running it on the thread
            // that raised the event, and returns without waiting.
            dispatcherService.BeginInvoke(UpdateState);
        }

        private void UpdateState()
        {
            SnapshotHereCommand.RaiseCanExecuteChanged();

            PreviewCornersCommand.RaiseCanExecuteChanged();
            PreviewEdgesCommand.RaiseCanExecuteChanged();
            PreviewTilesCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(PreviewsVisible));
        }

        /// <summary>
        /// Evaluated on each read through GetPhenomDataFolder, which returns null when nothing
        /// usable is selected.
        /// </summary>
        public bool IsPhenomDirectoryAvailable => directoryWrapper.Exists(GetPhenomDataFolder());

        /// <summary>
        /// Returns the EDS project folder for the first current tile of the current layer. It
        /// returns null when there is no current layer, no current tile, or the layer's data folder
        /// does not exist. The cast requires the current layer to be an ITileLayer.
        /// </summary>
        private string GetPhenomDataFolder()
        {
            if (selectionService.CurrentLayer == null || selectionService.CurrentTiles.Count == 0)
            {
                return null;
            }

            var layer = (ITileLayer)selectionService.CurrentLayer;
            var dataFolder = configurationProvider.GetTileLayerDataFolder(layer);
            if (!directoryWrapper.Exists(dataFolder))
            {
                return null;
            }

            var tile = selectionService.CurrentTiles[0];
            return phenomEdsDataStorageService.GetEdsProjectDataFolder(tile, layer);
        }

        /// <summary>
        /// Lets the operating system shell open the folder path with the open verb.
        /// </summary>
        private void OpenPhenomDataDirectory()
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = GetPhenomDataFolder(),
                UseShellExecute = true,
                Verb = "open"
            });
        }

        public MapsCommand OpenPhenomDataDirectoryCommand { get; }


        /// <summary>
        /// A new SnapshotJob is built here only to ask whether the director would accept that job
        /// type now.
        /// </summary>
        private bool IsSnapshotEnabled => jobDirector.CanQueueJob(new SnapshotJob()) && IsSystemReady;

        public bool SnapshotVisible { get; }
        public bool PreviewsVisible => IsPhenomTileLayer;

        private bool IsPreviewEnabled => (IsPhenomTileLayer &&
                                           jobDirector.CanQueueJob(new PreviewTilesJob())
                                           && IsSystemReady);

        private bool IsPhenomPluginOnline { get; }

        /// <summary>
        /// Every condition must hold: connected microscope, no system lock, an idle director that
        /// accepts snapshots, electron snapshot mode and an open project. The null-conditional
        /// makes a missing manager read as not connected, so short-circuiting skips the later
        /// CurrentOperationalMode access.
        /// </summary>
        private bool IsSystemReady => microscopeManager?.IsConnected == true &&
                                      !systemLockService.IsLocked &&
                                      jobDirector.State == JobState.Idle &&
                                      jobDirector.CanQueueJob(new SnapshotJob()) &&
                                      jobDirector.State == JobState.Idle &&
                                      microscopeManager.CurrentOperationalMode == OperationalMode.ElectronSnapshot &&
                                      applicationService.CurrentProject != null;

        private bool IsPhenomTileLayer => tileLayerManager.CanServe(selectionService.CurrentLayer as ITileLayer);

        /// <summary>
        /// Expects param as "x;y" in meters, parsed by float.Parse under the current culture, and
        /// ignores fields past the second. Example: "0.001;-0.002" gives a stage position of 1 mm,
        /// -2 mm. A null, one-field or empty-field param, or text that fails to parse, ends in the
        /// catch below.
        /// </summary>
        private void SnapshotHere(string param)
        {
            try
            {
                Position? stagePosition = null;
                var coords = param?.Split(';');
                if (coords?.Length >= 2
                    && !string.IsNullOrEmpty(coords[0])
                    && !string.IsNullOrEmpty(coords[1]))
                {
                    stagePosition = new Position(Length.FromMeters(float.Parse(coords[0])),
                        Length.FromMeters(float.Parse(coords[1])));
                }

                if (!stagePosition.HasValue)
                {
                    throw new ArgumentException("Unexpected param value: " + param);
                }

                // New parameters are filled from the microscope's current settings, so the
                // snapshot uses whatever the microscope is set to now.
                var acquisitionParameters = new PhenomAcquisitionParameters();
                microscopeManager.ApplyMicroscopeSettings(acquisitionParameters);

                IJob snapshotJob = new SnapshotJob
                {
                    StagePosition = stagePosition,
                    AcquisitionParameters = acquisitionParameters,
                };

                jobDirector.PreemptJob(snapshotJob);
            }
            catch (Exception exception)
            {
                // The error is logged and shown as a message, and nothing is rethrown to the
                // command.
                Log.Error(this, "Error Grabbing snapshot", exception);
                dialogService.ShowMessage("Error grabbing", "Cannot grab snapshot");
            }
        }

        public MapsCommand SnapshotHereCommand { get; }

        public MapsCommand PreviewTilesCommand { get; }

        public MapsCommand PreviewEdgesCommand { get; }

        public MapsCommand PreviewCornersCommand { get; }

        /// <summary>
        /// Each Can check needs preview readiness plus at least one queued tile in its set, so a
        /// set whose tiles are all unqueued disables its command.
        /// </summary>
        private bool CanPreviewCorners()
        {
            return IsPreviewEnabled && GetCornerTiles().Any();
        }

        private bool CanPreviewEdges()
        {
            return IsPreviewEnabled && GetEdgeTiles().Any();
        }
        
        private bool CanPreviewSelectedTiles()
        {
            return IsPreviewEnabled && GetSelectedTiles().Any();
        }

        /// <summary>
        /// Picks the four corner tiles, indexed Tiles[column, row], and keeps only queued ones.
        /// Example: 5 columns by 4 rows gives (0,0), (4,0), (0,3) and (4,3). With a single column
        /// or row, the same tile appears more than once and is not deduplicated.
        /// </summary>
        private IEnumerable<ITile> GetCornerTiles()
        {
            var currentLayer = selectionService.CurrentLayer as ITileLayer;
            var lastColumnIndex = (int) currentLayer.Columns - 1;
            var lastRowIndex = (int) currentLayer.Rows - 1;
            return new List<ITile>
                {
                    currentLayer.Tiles[0, 0],
                    currentLayer.Tiles[lastColumnIndex, 0],
                    currentLayer.Tiles[0, lastRowIndex],
                    currentLayer.Tiles[lastColumnIndex, lastRowIndex],
                }
                .Where(tile => tile.Queued);
        }

        /// <summary>
        /// Picks the middle tile of each side. Example: 5 columns by 4 rows gives midColumn 2 and
        /// midRow 2, so (2,0), (0,2), (4,2) and (2,3). With 4 rows the middle is index 2 of 0..3.
        /// </summary>
        private IEnumerable<ITile> GetEdgeTiles()
        {
            var currentLayer = selectionService.CurrentLayer as ITileLayer;
            var lastColumnIndex = (int) currentLayer.Columns - 1;
            var lastRowIndex = (int) currentLayer.Rows - 1;
            var midColumnIndex = (int) (currentLayer.Columns / 2);
            var midRowIndex = (int) (currentLayer.Rows / 2);

            return new List<ITile>
                {
                    currentLayer.Tiles[midColumnIndex, 0],
                    currentLayer.Tiles[0, midRowIndex],
                    currentLayer.Tiles[lastColumnIndex, midRowIndex],
                    currentLayer.Tiles[midColumnIndex, lastRowIndex],
                }
                .Where(tile => tile.Queued);
        }
        
        /// <summary>
        /// Reads SelectedTiles, not the CurrentTiles used for the data folder. The query is lazy,
        /// so each Any() or enumeration reads the selection again.
        /// </summary>
        private IEnumerable<ITile> GetSelectedTiles()
        {
            return selectionService.SelectedTiles.Where(tile => tile.Queued);
        }
        
        /// <summary>
        /// Checks again for queued tiles at run time, since the selection may change between
        /// CanExecute and Execute. An empty set does nothing.
        /// </summary>
        private void PreviewSelectedTiles()
        {
            var selectedTiles = GetSelectedTiles();
            if (selectedTiles.Any())
            {
                PreviewTiles(selectedTiles);
            }
        }

        private void PreviewEdges()
        {
            var edges = GetEdgeTiles();
            if (edges.Any())
            {
                PreviewTiles(edges);
            }
        }

        private void PreviewCorners()
        {
            var corners = GetCornerTiles();
            if (corners.Any())
            {
                PreviewTiles(corners);
            }
        }

        /// <summary>
        /// Builds one preview job for the current layer with the given tiles, still a lazy query at
        /// this point. Failures are logged and shown as a message rather than rethrown.
        /// </summary>
        private void PreviewTiles(IEnumerable<ITile> tiles)
        {
            try
            {
                IJob previewJob = new PreviewTilesJob(selectionService.CurrentLayer as ITileLayer, tiles);
                jobDirector.PreemptJob(previewJob);
            }
            catch (Exception exception)
            {
                loggingService.LogError(typeof(ViewerContextMenuViewModel), "Error acqusition of preview image", exception);
                dialogService.ShowMessage("Preview error", "Cannot acquire preview image");
            }
        }
    }
}
