/*
 * Backs the layer-tree context menu for tile layers with two commands. One pushes a tile layer's
 * cached acquisition parameters to the microscope; the other copies the microscope's current
 * settings into the selected layer. Both commands require a connected microscope, an unlocked
 * system, an idle job director, and a selected tile layer of this plugin that allows
 * ChangeSettings. Copying into the layer also requires that the layer has no acquired tiles.
 * Selection, lock and job-state events re-evaluate these conditions on the dispatcher.
 */
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.ViewModels;
using System;
using System.Threading;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class LayerTreeTileLayerContextMenuViewModel : MenuViewModel
    {
        private readonly PhenomMicroscopeManager microscopeManager;
        private readonly IDispatcherService dispatcherService;
        private readonly ISystemLockService systemLockService;
        private readonly IJobDirector jobDirector;
        private readonly PhenomTileLayerManager tileLayerManager;
        private readonly ITileLayerDataCache<PhenomAcquisitionParameters> tileLayerDataCache;

        public LayerTreeTileLayerContextMenuViewModel(PhenomMicroscopeManager microscopeManager,
                                                      PhenomTileLayerManager tileLayerManager,
                                                      ITileLayerDataCache<PhenomAcquisitionParameters> tileLayerDataCache,
                                                      IServiceLocator serviceFactory)
            : base(serviceFactory)
        {
            this.microscopeManager = microscopeManager;
            this.tileLayerManager = tileLayerManager;
            this.tileLayerDataCache = tileLayerDataCache;
            dispatcherService = serviceFactory.GetService<IDispatcherService>();
            systemLockService = serviceFactory.GetService<ISystemLockService>();
            jobDirector = serviceFactory.GetService<IJobDirector>();
            // Each of these events can change an enablement condition below, so each one refreshes
            // both commands.
            selectionService.CurrentLayerChanged += EventHandlerUpdateState;
            systemLockService.IsLockedChanged += EventHandlerUpdateState;
            jobDirector.StateChanged += EventHandlerUpdateState;

            // Grid-to-microscope work is handed to the thread pool, while microscope-to-grid runs
            // directly in Execute.
            ApplyGridSettingsToMicroscopeCommand = new MapsCommand((_) => ApplyGridSettingsToMicroscopeOnThread(),() => ApplySettingsEnabled, nameof(ApplyGridSettingsToMicroscopeCommand));
            ApplyMicroscopeSettingsToGridCommand = new MapsCommand((_) => ApplyMicroscopeSettingsToGrid(), () => ApplySettingsToGridEnabled, nameof(ApplyMicroscopeSettingsToGridCommand));

            // Sets the initial enabled state before any event has fired.
            UpdateState();
        }

        #region PrivateMethods

        private void EventHandlerUpdateState(object sender, EventArgs e)
        {
            // Queued on the dispatcher so that the refresh runs there, whatever thread raised the
            // event.
            dispatcherService.BeginInvoke(UpdateState);
        }

        private void UpdateState()
        {
            ApplyGridSettingsToMicroscopeCommand.RaiseCanExecuteChanged();
            ApplyMicroscopeSettingsToGridCommand.RaiseCanExecuteChanged();
        }

        private ITileLayer CurrentTileLayer => selectionService.CurrentLayer as ITileLayer;

        private bool ApplySettingsEnabled
        {
            get
            {
                // Every clause must hold. When CurrentTileLayer is null the plugin-guid comparison
                // is false, so a non-tile layer or another plugin's layer disables the command.
                if (
                    microscopeManager?.IsConnected == true 
                    && !systemLockService.IsLocked
                    && jobDirector.State == JobState.Idle
                    && CurrentTileLayer?.PluginGuid == PluginGuidHolder.Guid)
                {
                    return selectionService.CurrentLayer.Permissions.HasFlag(LayerPermission.ChangeSettings);
                }

                return false;
            }
        }

        private bool ApplySettingsToGridEnabled
        {
            get
            {
                // CurrentTileLayer cannot be null here: ApplySettingsEnabled is false for any
                // non-tile layer, and && stops before the property is read.
                return ApplySettingsEnabled && !CurrentTileLayer.HasAcquiredTiles;
            }
        }

        private void ApplyGridSettingsToMicroscopeOnThread()
        {
            // The layer is captured now, so a selection change before the work item runs does not
            // change which layer is applied.
            var tileLayer = CurrentTileLayer;
            ThreadPool.QueueUserWorkItem((o) =>
            {
                ApplyGridSettingsToMicroscope(tileLayer);
            });
        }

        private void ApplyGridSettingsToMicroscope(ITileLayer tileLayer)
        {
            // Fetches the cached acquisition parameters for that layer and passes them, with the
            // manager, to the shared apply routine.
            ApplyTileLayerSettingsViewModel.ApplySettingsToMicroscope(tileLayer, tileLayerDataCache.GetParameters(tileLayer), microscopeManager, serviceFactory);
        }

        private void ApplyMicroscopeSettingsToGrid()
        {
            try
            {
                var layer = selectionService.CurrentLayer as ITileLayer;
                microscopeManager.ApplyMicroscopeSettings(layer);
            }
            catch (Exception ex)
            {
                dialogService.ShowMessage(ex.Message, "Unable to apply microscope settings.", MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Warning);
            }
        }
        #endregion

        public MapsCommand ApplyGridSettingsToMicroscopeCommand { get; }

        public MapsCommand ApplyMicroscopeSettingsToGridCommand { get; }
    }
}
