/*
 * Lets the user assign tile selections to each available auto function for one tile layer. On
 * construction it reads the layer's Phenom acquisition parameters and wraps every auto function
 * from the manager in an AutoFunctionViewModel. It also subscribes to tile-selection events, layer
 * lock changes and the layer's AllTilesAreAcquired changes, and each of these recomputes CanEdit.
 * Choosing an auto function, or receiving a selection request, hands that function's selected tile
 * list to TileSelectorHelper, which joins or starts a tile selection workflow and checks that list
 * names are unique. Disposal ends that workflow and undoes every subscription.
 */
using Maps.Licensing.Interfaces;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Autofunctions;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Messaging;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using MapsCommon = Maps.Common.Services.MapsServices;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class TileSetAutofunctionsViewModel : ViewModelBase, IHandle<HandleTilesSelectionEvent>
    {
        #region Fields

        private readonly IEventAggregator eventAggregator;
        private readonly AutoFunctionsManager autoFunctionsManager;
        private readonly TileSelectorHelper tileSelectorHelper;
        private readonly ILayerLockService layerLockService;
        private readonly PhenomMicroscopeManager microscopeManager;
        private readonly ILicenseService licenseService;

        private AutoFunctionViewModel currentAutofunctionVM;
        private bool canEdit;

        #endregion //Fields

        #region Constructor

        public TileSetAutofunctionsViewModel(
            ITileLayer tileLayer,
            ILayerDataCache<PhenomAcquisitionParameters> layerDataCache,
            PhenomMicroscopeManager microscopeManager,
            ILayerLockService layerLockService,
            ILicenseService licenseService,
            IWorkflowService workflowService,
            AutoFunctionsManager autoFunctionsManager)
        {
            this.microscopeManager = microscopeManager;
            this.layerLockService = layerLockService;
            this.autoFunctionsManager = autoFunctionsManager;
            this.licenseService = licenseService;
            eventAggregator = MapsCommon.GetService<IEventAggregator>();

            TileLayer = tileLayer;
            // This must be read before BuildListOfAutoFunctions, because each auto function view
            // model receives these parameters. It may be null, which hides the auto functions.
            PhenomAcquisitionParameters = layerDataCache.GetParameters(tileLayer);
            tileSelectorHelper = new TileSelectorHelper(workflowService);

            BuildListOfAutoFunctions(autoFunctionsManager);
            eventAggregator.Subscribe(this);
            layerLockService.LockChanged += LayerLockService_LockChanged;

            if (TileLayer != null)
            {
                TileLayer.PropertyChanged += TileLayer_PropertyChanged;
            }

            // Sets CanEdit once at the start; after that, only the lock and acquisition events
            // update it.
            UpdateState();
        }

        #endregion //Constructor

        #region Properties

        private ITileLayer TileLayer { get; }

        private PhenomAcquisitionParameters PhenomAcquisitionParameters { get; set; }

        public ObservableCollection<AutoFunctionViewModel> ListOfAutoFunctionVMs { get; private set; }

        public AutoFunctionViewModel CurrentAutofunctionVM
        {
            get => currentAutofunctionVM;
            // Switching to another auto function shows its tile selection without opening a new
            // workflow, because requestOpen is false. Setting null, or a function without a list,
            // ends the selection.
            set
            {
                if (currentAutofunctionVM != value)
                {
                    currentAutofunctionVM = value;
                    StartTilesSelection(value, false);
                    OnPropertyChanged(nameof(CurrentAutofunctionVM));
                }
            }
        }
        #endregion //Properties

        #region Methods

        private void BuildListOfAutoFunctions(AutoFunctionsManager autoFunctionsManager)
        {
            ListOfAutoFunctionVMs = new ObservableCollection<AutoFunctionViewModel>();
            foreach (var autoFunction in autoFunctionsManager.AvailableAutoFunctions)
            {
                ListOfAutoFunctionVMs.Add(new AutoFunctionViewModel(autoFunction, PhenomAcquisitionParameters, eventAggregator));
            }
        }

        private void DisposeViewModels()
        {
            // Disposes each child view model and ends any tile selection workflow that is still
            // running.
            foreach (var af in ListOfAutoFunctionVMs)
            {
                af.Dispose();
            }

            tileSelectorHelper?.FinishSelection();
        }

        public bool CanEdit
        {
            get => canEdit;
            private set
            {
                canEdit = value;
                OnPropertyChanged(nameof(CanEdit));
            }
        }

        public bool AutofunctionsVisibility => PhenomAcquisitionParameters != null;

        private void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ITileLayer.AllTilesAreAcquired))
            {
                return;
            }

            UpdateState();
        }

        private void LayerLockService_LockChanged(object sender, LockChangedEventArgs e)
        {
            UpdateState();
        }

        /// <summary>
        /// CanEdit needs a connected microscope with an activated Microscope license, and a tile
        /// layer that still has tiles to acquire and is not locked. The order of the &amp;&amp;
        /// checks skips the license lookup when disconnected and the lock lookup when there is no
        /// layer. Example: connected, licensed and unlocked, but with all tiles acquired, gives
        /// false.
        /// </summary>
        private void UpdateState()
        {
            var isLicenseOk = IsConnected && licenseService.GetLicense(LicenseOptionName.Microscope).IsActivated;
            CanEdit = isLicenseOk && TileLayer != null && !TileLayer.AllTilesAreAcquired &&
                      !layerLockService[TileLayer.Guid].IsLocked;
        }

        private bool IsConnected => microscopeManager != null && microscopeManager.IsConnected;

        #endregion //Methods

        #region HandleTilesSelectionEvent

        public void Handle(HandleTilesSelectionEvent message)
        {
            // Only the explicit start request may open a new workflow, and a refresh only
            // re-targets an open one. Any other request value is ignored.
            switch (message.Request)
            {
                case TilesSelectionRequest.StartTilesSelection:
                    StartTilesSelection(CurrentAutofunctionVM, true);
                    break;
                case TilesSelectionRequest.RefreshTileSelection:
                    StartTilesSelection(CurrentAutofunctionVM, false);
                    break;
                case TilesSelectionRequest.FinishTileSelection:
                    FinishTilesSelection();
                    break;
            }
        }

        public void StartTilesSelection(AutoFunctionViewModel afViewModel, bool requestOpen)
        {
            // A null view model, or one without a selected list guid, ends the selection instead.
            // The list is looked up by guid among the acquisition parameters' tile lists and is
            // null when none matches.
            var tileListGuid = afViewModel?.SelectedTilesListGuid;
            if (!tileListGuid.HasValue)
            {
                FinishTilesSelection();
                return;
            }

            var tileList = PhenomAcquisitionParameters.AutoFunctionSelectedTileLists
                .FirstOrDefault(list => list.Guid == tileListGuid.Value);
            tileSelectorHelper.StartSelection(
                afViewModel, TileLayer, tileList, PhenomAcquisitionParameters, requestOpen);
        }

        public void FinishTilesSelection()
        {
            tileSelectorHelper.FinishSelection();
        }

        #endregion HandleTilesSelectionEvent

        #region Dispose

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                DisposeViewModels();
                eventAggregator.Unsubscribe(this);
                layerLockService.LockChanged -= LayerLockService_LockChanged;
                if (TileLayer != null)
                {
                    TileLayer.PropertyChanged -= TileLayer_PropertyChanged;
                }
            }

            base.OnDispose(disposing);
        }

        #endregion //Dispose
    }

    /// <summary>
    /// Keeps the tile selection workflow most recently used, but reads the workflow service's
    /// current workflow again on each call.
    /// </summary>
    class TileSelectorHelper
    {
        private readonly IWorkflowService workflowService;
        private ITileSelectionWorkflow tileSelectionWorkflow;

        public TileSelectorHelper(IWorkflowService workflowService)
        {
            this.workflowService = workflowService;
        }

        public void StartSelection(
            AutoFunctionViewModel autoFunctionViewModel,
            ITileLayer tileLayer,
            ISelectedTileList tileList,
            PhenomAcquisitionParameters acquisitionParameters,
            bool requestOpen)
        {
            // Reuses the current workflow if it is a tile selection workflow. Otherwise a new one
            // is started only when the service allows it and requestOpen is true; in the other
            // cases the call returns without doing anything. The validator passed along checks
            // candidate names against the acquisition parameters' lists.
            tileSelectionWorkflow = workflowService.CurrentWorkflow as ITileSelectionWorkflow;
            if (tileSelectionWorkflow == null)
            {
                if (!workflowService.CanStartWorkflow)
                {
                    return;
                }

                if (!requestOpen)
                {
                    return;
                }

                tileSelectionWorkflow = workflowService.StartTileSelectionWorkflow();
            }

            tileSelectionWorkflow.StartTileSelection(
                tileLayer, autoFunctionViewModel.DisplayName, tileList,
                name => IsTileSelectionNameUnique(name, tileList, acquisitionParameters));
        }

        public void FinishSelection()
        {
            // Ends the current workflow only when it is a tile selection workflow, so an unrelated
            // running workflow is left alone.
            if (workflowService.CurrentWorkflow is ITileSelectionWorkflow)
            {
                workflowService.EndWorkflow(false);
            }
        }

        /// <summary>
        /// Null or empty names are rejected, and so is any name already used by another list with a
        /// different guid, compared case-sensitively. Example: when editing list g1 "Focus" while
        /// list g2 is "Stig", the name "Stig" fails and "Focus" passes, because g1 itself is
        /// skipped.
        /// </summary>
        private bool IsTileSelectionNameUnique(string value, ISelectedTileList selectedTileList, PhenomAcquisitionParameters acquisitionParameters)
        {
            var isValid = true;
            if (string.IsNullOrEmpty(value))
            {
                isValid = false;
            }
            else
            {
                foreach (var result in acquisitionParameters.AutoFunctionSelectedTileLists)
                {
                    if (result.Guid != selectedTileList.Guid && result.Name == value)
                    {
                        isValid = false;
                        break;
                    }
                }
            }

            return isValid;
        }
    }
}
