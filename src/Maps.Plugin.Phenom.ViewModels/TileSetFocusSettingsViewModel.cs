/*
 * Edits the focus settings of a tile set's acquisition parameters: either one fixed working
 * distance, or three samples that each pair a working distance with a stage position for
 * interpolation. Each value is captured from the microscope's current state by a command. Setters
 * write into FocusSettings and raise no notifications of their own. Instead, the parameters object
 * reports changes under dotted names such as "FocusSettings.FixedWorkingDistance", and the handler
 * relays them as this view model's property changes and shows or hides the interpolation display.
 * Lock and acquisition events recompute CanEditFocus on the dispatcher. Disposal detaches every
 * handler and hides the display.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

using Maps.LoggingService;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;
using Maps.Common.Types;
using Decimal = Maps.Common.Types.Decimal;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class TileSetFocusSettingsViewModel : ViewModelBase
    {
        private readonly PhenomMicroscopeManager microscopeManager;
        /// <summary>
        /// Draws or removes the working-distance interpolation for the current tile layer.
        /// </summary>
        private readonly Interpolation interpolation;
        private readonly ILayerLockService layerLockService;
        private readonly IDispatcherService dispatcherService;
        /// <summary>
        /// Taken once from the edit view model at construction. It may be null, in which case
        /// CanEditFocus stays false and no acquisition event is subscribed.
        /// </summary>
        private readonly ITileLayer currentTileLayer;

        /// <summary>
        /// Backing field. Assign it only through AcquisitionParameters so the PropertyChanged
        /// subscription moves with it.
        /// </summary>
        private Manager.Interfaces.IPhenomAcquisitionParameters acquisitionParameters;
        /// <summary>
        /// Starts false, so every command is disabled until UpdateState decides otherwise.
        /// </summary>
        private bool canEditFocus = false;

        /// <summary>
        /// Holds every FocusStrategy value in enum declaration order, as the choices offered for
        /// the strategy.
        /// </summary>
        public ObservableCollection<FocusStrategy> FocusStrategies { get; set; } = new ObservableCollection<FocusStrategy>(Enum.GetValues(typeof(FocusStrategy)).Cast<FocusStrategy>());

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="microscopeManager"></param>
        /// <param name="acquisitionParameters"></param>
        public TileSetFocusSettingsViewModel(
            PhenomMicroscopeManager microscopeManager,
            Manager.Interfaces.IPhenomAcquisitionParameters acquisitionParameters,
            TileSetEditViewModel tileSetEditViewModel,
            IDispatcherService dispatcherService,
            ILayerLockService layerLockService,
            IViewerObjectsService viewerObjectsService)
        {
            this.microscopeManager = microscopeManager;
            this.layerLockService = layerLockService;
            this.dispatcherService = dispatcherService;
            // This is a snapshot of the layer reference. Lock and acquisition checks always use
            // this instance.
            this.currentTileLayer = tileSetEditViewModel.CurrentTileLayer;

            this.layerLockService.LockChanged += LayerLockService_LockChanged;

            if (this.currentTileLayer != null)
            {
                this.currentTileLayer.AllTilesAreAcquiredChanged += TileLayer_AllTilesAreAcquiredChanged;
            }

            // Goes through the property setter so acquisitionParameters_PropertyChanged is
            // attached.
            AcquisitionParameters = acquisitionParameters;
            // Must be created before UpdatePointsVisibility runs on the next line, which calls
            // into it.
            this.interpolation = new Interpolation(viewerObjectsService);
            UpdatePointsVisibility();

            // Commands must exist before UpdateState. If CanEditFocus turns true there, its setter
            // calls RaiseCanExecuteChanged on all four commands, and null commands would throw.
            CreateCommands();
            UpdateState();
        }

        /// <summary>
        /// Create commands.
        /// </summary>
        private void CreateCommands()
        {
            // All four commands share CanEditFocus as their can-execute test.
            SetFixedWDCommand = new MapsCommand((_) => SetFixedWorkingDistance(), () => CanEditFocus, nameof(SetFixedWDCommand), false);
            SetFocus1Command = new MapsCommand((_) => SetFocus1(), () => CanEditFocus, nameof(SetFocus1Command), false);
            SetFocus2Command = new MapsCommand((_) => SetFocus2(), () => CanEditFocus, nameof(SetFocus2Command), false);
            SetFocus3Command = new MapsCommand((_) => SetFocus3(), () => CanEditFocus, nameof(SetFocus3Command), false);
        }

        /// <summary>
        /// Gets the acquisition parameters.
        /// </summary>
        /// <value>
        /// The acquisition parameters.
        /// </value>
        private Manager.Interfaces.IPhenomAcquisitionParameters AcquisitionParameters
        {
            get => acquisitionParameters;
            set
            {
                // Assigning the same instance again does nothing, which avoids subscribing the
                // handler twice.
                if (acquisitionParameters != value)
                {
                    if (acquisitionParameters != null)
                    {
                        // Detach the old object so its later changes no longer reach this view
                        // model.
                        acquisitionParameters.PropertyChanged -= acquisitionParameters_PropertyChanged;
                    }
                    acquisitionParameters = value;
                    if (acquisitionParameters != null)
                    {
                        acquisitionParameters.PropertyChanged += acquisitionParameters_PropertyChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the focus settings.
        /// </summary>
        /// <value>
        /// The focus settings.
        /// </value>
        private IFocusSettings FocusSettings => AcquisitionParameters?.FocusSettings;

        /// <summary>
        /// Gets or sets a value that control is enabled or disabled
        /// </summary>
        public bool CanEditFocus
        {
            get { return canEditFocus; }
            set
            {
                if (canEditFocus != value)
                {
                    canEditFocus = value;
                    // Each command re-queries CanEditFocus so bound controls enable or disable
                    // together.
                    SetFixedWDCommand.RaiseCanExecuteChanged();
                    SetFocus1Command.RaiseCanExecuteChanged();
                    SetFocus2Command.RaiseCanExecuteChanged();
                    SetFocus3Command.RaiseCanExecuteChanged();
                    OnPropertyChanged(nameof(CanEditFocus));
                }
            }
        }
        /// <summary>
        /// Gets or sets the current focus strategy.
        /// </summary>
        /// <value>
        /// The current focus strategy.
        /// </value>
        public FocusStrategy CurrentFocusStrategy
        {
            // Falls back to the enum default when there are no focus settings.
            get => FocusSettings?.CurrentFocusStrategy ?? default(FocusStrategy);
            set
            {
                if (FocusSettings?.CurrentFocusStrategy != value)
                {
                    FocusSettings.CurrentFocusStrategy = value;
                    // Switching to Fixed immediately stores the microscope's current working
                    // distance as the fixed value. Notifications for both changes arrive back
                    // through acquisitionParameters_PropertyChanged.
                    if (value == FocusStrategy.Fixed)
                    {
                        SetFixedWorkingDistance();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the fixed working distance.
        /// </summary>
        /// <value>
        /// The fixed working distance.
        /// </value>
        public double? FixedWorkingDistance
        {
            get => FocusSettings?.FixedWorkingDistance;
            private set
            {
                if (FocusSettings != null)
                {
                    // Writes only when the values differ beyond the delta used by
                    // Decimal.DoubleEqualsWithDelta. This avoids change events for rounding noise.
                    if (!Decimal.DoubleEqualsWithDelta(FocusSettings.FixedWorkingDistance, value))
                    {
                        FocusSettings.FixedWorkingDistance = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the focus1.
        /// </summary>
        /// <value>
        /// The focus1.
        /// </value>
        public double? Focus1
        {
            get => FocusSettings?.InterpolationData?.WorkingDistance1;
            private set
            {
                if (FocusSettings != null)
                {
                    // Unlike the getter, this setter dereferences InterpolationData directly, so
                    // InterpolationData must be non-null whenever FocusSettings is.
                    if (!Decimal.DoubleEqualsWithDelta(FocusSettings.InterpolationData.WorkingDistance1, value))
                    {
                        FocusSettings.InterpolationData.WorkingDistance1 = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the focus2.
        /// </summary>
        /// <value>
        /// The focus2.
        /// </value>
        public double? Focus2
        {
            get => FocusSettings?.InterpolationData?.WorkingDistance2;
            private set
            {
                if (FocusSettings != null)
                {
                    // Same delta-guarded write as Focus1, for the second sample.
                    if (!Decimal.DoubleEqualsWithDelta(FocusSettings.InterpolationData.WorkingDistance2, value))
                    {
                        FocusSettings.InterpolationData.WorkingDistance2 = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the focus3.
        /// </summary>
        /// <value>
        /// The focus3.
        /// </value>
        public double? Focus3
        {
            get => FocusSettings?.InterpolationData?.WorkingDistance3;
            private set
            {
                if (FocusSettings != null)
                {
                    // Same delta-guarded write as Focus1, for the third sample.
                    if (!Decimal.DoubleEqualsWithDelta(FocusSettings.InterpolationData.WorkingDistance3, value))
                    {
                        FocusSettings.InterpolationData.WorkingDistance3 = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the fixed focus options are visible.
        /// </summary>
        /// <value>
        /// <c>true</c> if [fixed focus options visible]; otherwise, <c>false</c>.
        /// </value>
        public bool FixedFocusOptionsVisible => FocusSettings?.CurrentFocusStrategy == FocusStrategy.Fixed;

        /// <summary>
        /// Gets a value indicating whether the interpolated focus options are visible.
        /// </summary>
        /// <value>
        /// <c>true</c> if [interpolated focus options visible]; otherwise, <c>false</c>.
        /// </value>
        public bool InterpolatedFocusOptionsVisible => FocusSettings?.CurrentFocusStrategy == FocusStrategy.Interpolated;

        /// <summary>
        /// Gets the SetFixedFocus command.
        /// </summary>
        /// <value>
        /// SetFixedFocus command.
        /// </value>
        public MapsCommand SetFixedWDCommand { get; private set; }

        /// <summary>
        /// Gets the set focus1 command.
        /// </summary>
        /// <value>
        /// The command to add focus1.
        /// </value>
        public MapsCommand SetFocus1Command { get; private set; }

        /// <summary>
        /// Gets the set focus2 command.
        /// </summary>
        /// <value>
        /// The command to add focus2.
        /// </value>
        public MapsCommand SetFocus2Command { get; private set; }

        /// <summary>
        /// Gets the set focus3 command.
        /// </summary>
        /// <value>
        /// The command to add focus3.
        /// </value>
        public MapsCommand SetFocus3Command { get; private set; }

        /// <summary>
        /// Sets the fixed focus.
        /// </summary>
        private void SetFixedWorkingDistance()
        {
            // Reads the microscope's working distance at the moment the command runs.
            FixedWorkingDistance = microscopeManager.WorkingDistance;
        }

        /// <summary>
        /// Sets the focus1.
        /// </summary>
        private void SetFocus1()
        {
            // The working distance goes through the delta-guarded setter. The stage position is
            // always overwritten. Together they form sample 1 of the interpolation.
            Focus1 = microscopeManager.WorkingDistance;
            FocusSettings.InterpolationData.StageLocation1 = microscopeManager.CurrentStagePosition;
        }

        /// <summary>
        /// Sets the focus2.
        /// </summary>
        private void SetFocus2()
        {
            // Sample 2: the working distance and the stage position are taken at the same moment.
            Focus2 = microscopeManager.WorkingDistance;
            FocusSettings.InterpolationData.StageLocation2 = microscopeManager.CurrentStagePosition;
        }

        /// <summary>
        /// Sets the focus3.
        /// </summary>
        private void SetFocus3()
        {
            // Sample 3: the working distance and the stage position are taken at the same moment.
            Focus3 = microscopeManager.WorkingDistance;
            FocusSettings.InterpolationData.StageLocation3 = microscopeManager.CurrentStagePosition;
        }

        /// <summary>
        /// Maps the dotted property paths raised by the parameters object onto this view model's
        /// properties. Names not listed are ignored.
        /// </summary>
        private void acquisitionParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A strategy change affects both visibility flags and the strategy itself, and the
                // interpolation display must be shown or hidden to match.
                case "FocusSettings.CurrentFocusStrategy":
                    OnPropertyChanged(nameof(FixedFocusOptionsVisible));
                    OnPropertyChanged(nameof(InterpolatedFocusOptionsVisible));
                    OnPropertyChanged(nameof(CurrentFocusStrategy));
                    UpdatePointsVisibility();
                    break;

                case "FocusSettings.FixedWorkingDistance":
                    OnPropertyChanged(nameof(FixedWorkingDistance));
                    break;

                case "FocusSettings.InterpolationData.WorkingDistance1":
                    OnPropertyChanged(nameof(Focus1));
                    break;

                case "FocusSettings.InterpolationData.WorkingDistance2":
                    OnPropertyChanged(nameof(Focus2));
                    break;

                case "FocusSettings.InterpolationData.WorkingDistance3":
                    OnPropertyChanged(nameof(Focus3));
                    break;

                // A replaced InterpolationData object is redrawn, because the display was built
                // from the previous instance.
                case "FocusSettings.InterpolationData":
                    UpdatePointsVisibility();
                    break;
            }
        }

        /// <summary>
        /// Shows the interpolation only for the Interpolated strategy. With null parameters the
        /// comparison yields false, so the display is hidden.
        /// </summary>
        private void UpdatePointsVisibility()
        {
            if (AcquisitionParameters?.FocusSettings.CurrentFocusStrategy == FocusStrategy.Interpolated)
            {
                interpolation.ShowWDInterpolation(AcquisitionParameters.FocusSettings.InterpolationData, currentTileLayer);
            }
            else
            {
                interpolation.HideWDInterpolation();
            }
        }

        /// <summary>
        /// Detaching handlers first stops late events. Setting AcquisitionParameters to null then
        /// unsubscribes the parameters, and UpdatePointsVisibility hides the display.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (currentTileLayer != null)
                {
                    currentTileLayer.AllTilesAreAcquiredChanged -= TileLayer_AllTilesAreAcquiredChanged;
                }
                layerLockService.LockChanged -= LayerLockService_LockChanged;

                AcquisitionParameters = null;
                UpdatePointsVisibility();
            }

            base.OnDispose(disposing);
        }

        // ---------------------------
        //	Layer enabled/disabled logic
        // ---------------------------
        private void LayerLockService_LockChanged(object sender, LockChangedEventArgs e)
        {
            // Only lock changes for this layer's Guid matter. UpdateState is posted through the
            // dispatcher rather than run inline.
            if (currentTileLayer?.Guid == e.Key)
            {
                dispatcherService.BeginInvoke(() => UpdateState());
            }
        }

        private void TileLayer_AllTilesAreAcquiredChanged(object sender, EventArgs e)
        {
            // Any change in the layer's all-tiles-acquired state re-evaluates editability on the
            // dispatcher.
            dispatcherService.BeginInvoke(() => UpdateState());
        }

        private void UpdateState()
        {
            // All five conditions must hold. The null check on currentTileLayer comes before its
            // Guid is used as the lock key. Example: connected, settings present and tiles still
            // pending, but the layer locked, gives false.
            CanEditFocus =
                microscopeManager?.IsConnected == true
                && FocusSettings != null
                && currentTileLayer != null
                && !currentTileLayer.AllTilesAreAcquired
                && !layerLockService[currentTileLayer.Guid].IsLocked;
        }
    }
}
