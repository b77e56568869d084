/*
 * Backs the EDS setup tab for one tile layer by building four EDS parameter objects from the
 * layer's cached Phenom acquisition parameters and wrapping each in a child view model. The
 * enablement flags are not stored. They are computed on every read from the layer, the license
 * service and both job directors. Events from the two directors, the tile layer and the EDS on/off
 * parameter only raise PropertyChanged, so bindings read the flags again. Disposing detaches the
 * director and layer handlers.
 */
using System;
using Maps.Common.PerseusBase;
using Maps.Licensing.Interfaces;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Eds.Settings;
using Maps.Plugin.Phenom.Manager.Jobs.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Eds;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.EdsAcquisitionsParameters;
using Maps.Plugins.Services.Layers.DataCache;

namespace Maps.Plugin.Phenom.ViewModels.Tileset_and_templates
{
    public class EdsSetupTabControlViewModel : ViewModelBase
    {
        private readonly ITileLayer selectedTileLayer;

        private readonly IAcquisitionJobDirector acquisitionJobDirector;
        private readonly IProcessingJobDirector processingJobDirector;
        private readonly ILicenseService licenseService;
        private readonly IMicroscopeManager microscopeManager;

        /// <summary>
        /// Computed on every read, so it reflects director state at the moment a binding asks;
        /// there is no cached value to invalidate, only PropertyChanged to raise.
        /// </summary>
        private bool TileLayerAcquiring => DetermineIfTileLayerIsCurrentlyAcquiring();

        private bool TileLayerProcessing => DetermineIfTileLayerIsCurrentlyProcessing();

        public EdsDwellTimeViewModel DwellTimeParameterViewModel { get; }

        public EdsTargetElementsViewModel ElementSettingsParameterViewModel { get; }

        public EdsRelativeResolutionChoiceViewModel EdsResolutionParameterViewModel { get; }

        public EdsPerformEdsAcquisitionChoiceViewModel EdsAcquisitionParameterViewModel { get; }

        /// <summary>
        /// False once the layer has any acquired tiles, while a running or paused acquisition or
        /// EDS reprocessing job includes the layer, without the Advanced license, or with no
        /// microscope manager. Example: a licensed, connected layer with no tiles and idle
        /// directors gives true, and the same layer after one tile is acquired gives false.
        /// </summary>
        public bool IsEnabled => !selectedTileLayer.HasAcquiredTiles && !TileLayerAcquiring &&
                                 !TileLayerProcessing &&
                                 IsLicensed && microscopeManager != null;

        /// <summary>
        /// Requires both the user's EDS choice and IsEnabled, so the choice alone never enables
        /// acquisition on a locked tab.
        /// </summary>
        public bool EdsAcquisitionEnabled => EdsAcquisitionParameterViewModel.EdsAcquisitionEnabled && IsEnabled;

        /// <summary>
        /// Unlike IsEnabled, this ignores HasAcquiredTiles and the microscope manager. Element
        /// choice therefore stays editable on a layer that already has tiles, as long as EDS is on,
        /// the license is active and no job uses the layer.
        /// </summary>
        public bool CanChangeElements =>
            IsLicensed && EdsAcquisitionParameterViewModel.EdsAcquisitionEnabled && !TileLayerAcquiring &&
            !TileLayerProcessing;

        /// <summary>
        /// Queried again on each read. IsLicensed itself is never raised as changed, so dependent
        /// flags pick up a new license state only when another event triggers UpdateUIState.
        /// </summary>
        public bool IsLicensed => licenseService.GetLicense(LicenseOptionName.Advanced).IsActivated;

        public EdsSetupTabControlViewModel(IMicroscopeManager microscopeManager, ITileLayer tileLayer, ILayerDataCache<PhenomAcquisitionParameters> layerDataCache,
            IAcquisitionJobDirector acquisitionJobDirector, IProcessingJobDirector processingJobDirector, 
            DialogFactoryService.IDialogFactoryService dialogFactoryService, DialogService.IDialogService dialogService, ILicenseService licenseService)
        {
            this.microscopeManager = microscopeManager;
            this.licenseService = licenseService;
            this.acquisitionJobDirector = acquisitionJobDirector;
            this.acquisitionJobDirector.CurrentJobChanged += JobDirector_CurrentJobChanged;
            this.acquisitionJobDirector.StateChanged += JobDirector_StateChanged;
            this.processingJobDirector = processingJobDirector;
            this.processingJobDirector.StateChanged += ProcessingJobDirector_StateChanged;
            this.processingJobDirector.CurrentJobChanged += ProcessingJobDirector_CurrentJobChanged;

            // All four parameter objects are built from this same cached parameters object for the
            // layer.
            var phenomAcquisitionParameters = layerDataCache.GetParameters(tileLayer);
            var edsAcquisitionParamsAcquisition = new EdsAcquisitionParameter(phenomAcquisitionParameters);
            var edsAcquisitionParamsElements = new EdsElements(phenomAcquisitionParameters, tileLayer, processingJobDirector, dialogService);
            var edsAcquisitionParamsDwellTime = new EdsDwellTime(phenomAcquisitionParameters);
            var edsAcquisitionParamsResolution = new EdsResolution(phenomAcquisitionParameters);
            // Toggling EDS changes EdsAcquisitionEnabled and CanChangeElements but not IsEnabled,
            // hence a narrower handler.
            edsAcquisitionParamsAcquisition.IsEnabledChanged += EdsAcqParam_IsEnabledChanged;

            selectedTileLayer = tileLayer;
            selectedTileLayer.PropertyChanged += SelectedTileLayer_PropertyChanged;
            EdsAcquisitionParameterViewModel = new EdsPerformEdsAcquisitionChoiceViewModel(edsAcquisitionParamsAcquisition);
            DwellTimeParameterViewModel = new EdsDwellTimeViewModel(edsAcquisitionParamsDwellTime);
            ElementSettingsParameterViewModel =
                new EdsTargetElementsViewModel(edsAcquisitionParamsElements, dialogFactoryService);
            EdsResolutionParameterViewModel =
                new EdsRelativeResolutionChoiceViewModel(edsAcquisitionParamsResolution);

            // An unlicensed layer with no acquired tiles starts with EDS switched off, while a
            // layer that already has tiles keeps its stored choice.
            if (!IsLicensed && !selectedTileLayer.HasAcquiredTiles)
            {
                EdsAcquisitionParameterViewModel.EdsAcquisitionEnabled = false;
            }
        }

        private void SelectedTileLayer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only HasAcquiredTiles feeds the flags, so other layer property changes are ignored.
            if (e.PropertyName == nameof(ITileLayer.HasAcquiredTiles))
            {
                UpdateUIState();
            }
        }

        private void ProcessingJobDirector_StateChanged(object sender, EventArgs e)
        {
            UpdateUIState();
        }

        private void ProcessingJobDirector_CurrentJobChanged(object sender, CurrentJobChangedEventArgs e)
        {
            UpdateUIState();
        }

        private void EdsAcqParam_IsEnabledChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(EdsAcquisitionEnabled));
            OnPropertyChanged(nameof(CanChangeElements));
        }

        private void JobDirector_StateChanged(object sender, EventArgs e)
        {
            UpdateUIState();
        }

        private void JobDirector_CurrentJobChanged(object sender, CurrentJobChangedEventArgs e)
        {
            UpdateUIState();
        }

        /// <summary>
        /// Raises all three flags together, since any job or layer change can alter each of them
        /// through TileLayerAcquiring, TileLayerProcessing or HasAcquiredTiles.
        /// </summary>
        private void UpdateUIState()
        {
            OnPropertyChanged(nameof(IsEnabled));
            OnPropertyChanged(nameof(EdsAcquisitionEnabled));
            OnPropertyChanged(nameof(CanChangeElements));
        }

        /// <summary>
        /// The layer counts as processing only when the director is Busy or Paused and its current
        /// job is an EDS reprocessing job containing this layer's Guid. Any other job type, or an
        /// idle director, gives false.
        /// </summary>
        private bool DetermineIfTileLayerIsCurrentlyProcessing()
        {
            if (processingJobDirector.State == JobState.Busy ||
                processingJobDirector.State == JobState.Paused)
            {
                IPhenomTileSetEdsReprocessingJob processingJob = processingJobDirector.CurrentJob as IPhenomTileSetEdsReprocessingJob;
                if (processingJob != null)
                {
                    return processingJob.Contains(selectedTileLayer.Guid);
                }
            }

            return false;
        }

        /// <summary>
        /// Same pattern for acquisition: Busy or Paused with a current IAcquisitionJob containing
        /// this Guid. A job for another layer leaves this tab enabled.
        /// </summary>
        private bool DetermineIfTileLayerIsCurrentlyAcquiring()
        {
            if (acquisitionJobDirector.State == JobState.Busy || 
                acquisitionJobDirector.State == JobState.Paused)
            {
                IAcquisitionJob job = acquisitionJobDirector.CurrentJob as IAcquisitionJob;
                if (job != null)
                {
                    return job.Contains(selectedTileLayer.Guid);
                }
            }

            return false;
        }

        /// <summary>
        /// Detaches the constructor's director and layer handlers and disposes the elements child
        /// view model before the base class disposes.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                ElementSettingsParameterViewModel.Dispose();
                acquisitionJobDirector.CurrentJobChanged -= JobDirector_CurrentJobChanged;
                acquisitionJobDirector.StateChanged -= JobDirector_StateChanged;
                processingJobDirector.StateChanged -= ProcessingJobDirector_StateChanged;
                processingJobDirector.CurrentJobChanged -= ProcessingJobDirector_CurrentJobChanged;
                selectedTileLayer.PropertyChanged -= SelectedTileLayer_PropertyChanged;
            }

            base.OnDispose(disposing);
        }
    }
}
