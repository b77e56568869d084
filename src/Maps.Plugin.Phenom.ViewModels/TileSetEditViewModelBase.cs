/*
 * Mirrors a microscope's acquisition parameters into editable, validated properties and pushes
 * accepted edits back to them. Assigning AcquisitionParameters subscribes to that object's
 * PropertyChanged and pulls its current values in through UpdateParameters. Later changes on that
 * object come back through AcquisitionParameters_PropertyChanged into the same setters. Each
 * setter stores the value and raises a notification even when the value is invalid. It writes to
 * the parameters object only when its Validate method passes, and most setters also skip the write
 * when the value already matches, so the two sides do not echo each other. ParameterPresets
 * supplies the selectable items, and the constructor registers the messages shown for failed
 * rules.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Extensions;
using Maps.Common.Types;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Interfaces;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using static Maps.Common.Types.Decimal;

#endregion

namespace Maps.Plugin.Phenom.ViewModels
{
	public abstract class TileSetEditViewModelBase : TileSetEditViewModel
	{
		/// <summary>
		///     Gets the tile layer acquisition orders.
		/// </summary>
		/// <value>
		///     The tile layer acquisition orders.
		/// </value>
		public IEnumerable<TileAcquisitionOrder> AvailableAcquisitionOrders { get; } =
			Enum.GetValues(typeof(TileAcquisitionOrder)).Cast<TileAcquisitionOrder>();

		#region fields

		/// <summary>
		/// May be null. The manager-dependent validators then accept any value instead of checking
		/// limits.
		/// </summary>
		protected readonly PhenomMicroscopeManager microscopeManager;

		/// <summary>
		/// Backing field. The change handler and UpdateParameters read it directly once the
		/// property has set it.
		/// </summary>
		protected IPhenomAcquisitionParameters acquisitionParameters;
		private readonly IServiceLocator serviceFactory;
		private ScanResolution resolution;
		private Parameter<DetectorMode> detectorModeItem;
		private Parameter<int> averagingItem;
		private double highVoltage;
		private Parameter<double> beamSpotSizeItem;
		private double brightness;
		private double contrast;
		private Parameter<Vacuum> vacuumItem;

		#endregion

		#region ctors

		/// <summary>
		///     Initializes a new instance of the <see cref="TileSetEditViewModelBase" /> class.
		/// </summary>
		/// <param name="microscopeManager">The microscope manager.</param>
		/// <param name="tileLayerManager">The tile layer manager.</param>
		/// <param name="serviceFactory">The manager factory.</param>
		/// <param name="tileLayer">The tile layer.</param>
		/// <param name="limits">The tile layer limits.</param>
		protected TileSetEditViewModelBase(PhenomMicroscopeManager microscopeManager,
			IPhenomTileLayerManager tileLayerManager, IServiceLocator serviceFactory, ITileLayer tileLayer,
			ITileLayerLimits limits) : base(serviceFactory, microscopeManager, tileLayer, limits)
		{
			this.microscopeManager = microscopeManager;
			this.serviceFactory = serviceFactory;
			// Presets must exist before any Update*Item helper runs, because those helpers search
			// its lists.
			Presets = new ParameterPresets(microscopeManager);

			// Rules hold lambdas, so each message and check reads the current values and limits
			// when validation runs, not when it is registered.
			AddRules();
		}

		/// <summary>
		/// A null tileLayerManager passes null limits to the main constructor, which leaves
		/// TileLayerLimits null.
		/// </summary>
		protected TileSetEditViewModelBase(PhenomMicroscopeManager microscopeManager, IPhenomTileLayerManager tileLayerManager, IServiceLocator serviceFactory, ITileLayer tileLayer) : this(microscopeManager, tileLayerManager, serviceFactory, tileLayer, tileLayerManager?.GetLimits(tileLayer))
		{
		}

		#endregion

		#region properties

		public ParameterPresets Presets { get; }

		protected IPhenomAcquisitionParameters AcquisitionParameters
		{
			get => acquisitionParameters;
			set
			{
				if (acquisitionParameters != value)
				{
					// The old object is unsubscribed first, so it can no longer drive this view
					// model after the swap.
					if (acquisitionParameters != null)
					{
						acquisitionParameters.PropertyChanged -= AcquisitionParameters_PropertyChanged;
					}
					acquisitionParameters = value;
					// Runs before the new subscription. Write-backs made during the pull-in, such
					// as the forced vacuum from the detector check, therefore do not re-enter the
					// change handler.
					UpdateParameters();
					if (acquisitionParameters != null)
					{
						acquisitionParameters.PropertyChanged += AcquisitionParameters_PropertyChanged;
					}
				}
			}
		}

		/// <summary>
		/// The as-cast gives null when the current limits are not the Phenom-specific kind.
		/// </summary>
		protected IPhenomTileLayerLimits TileLayerLimits => CurrentTileLayerLimits as IPhenomTileLayerLimits;

		public bool CanEditVacuum
		{
			get => Get<bool>();
			set => Set(value);
		}

		public ScanResolution Resolution
		{
			get => resolution;
			set
			{
				if (resolution != value)
				{
					resolution = value;
					OnPropertyChanged(nameof(Resolution));
					// An invalid resolution stays visible with its rule error but reaches neither
					// the tile layer nor the parameters. The tile layer is updated even when no
					// parameters object is set.
					if (ValidateResolution(value))
					{
						CurrentTileLayer?.SetScanResolution(value.Width, value.Height);
						if (AcquisitionParameters != null && AcquisitionParameters.Resolution != value)
						{
							// Avoid feedback loop. Could otherwise happen due to how data is sent to the microscope.
							AcquisitionParameters.Resolution = value;
						}
					}

					// Overlap pixel counts depend on resolution, so they are re-announced even
					// when the new value is invalid.
					OnPropertyChanged(nameof(OverlapHorizontalPixels));
					OnPropertyChanged(nameof(OverlapVerticalPixels));
				}
			}
		}

		/// <summary>
		/// Has no backing field: it reads the parameters object and reports false when none is set.
		/// </summary>
		public bool Hdr
		{
			get => AcquisitionParameters?.Hdr ?? false;
			set
			{
				if (AcquisitionParameters != null && AcquisitionParameters.Hdr != value)
				{
					AcquisitionParameters.Hdr = value;
					// The tile layer's pixel format follows HDR: 16-bit gray when on, 8-bit gray
					// when off.
					CurrentTileLayer.PixelFormat = value
						? System.Windows.Media.PixelFormats.Gray16
						: System.Windows.Media.PixelFormats.Gray8;

					OnPropertyChanged(nameof(Hdr));
				}
			}
		}

		public Parameter<DetectorMode> DetectorModeItem
		{
			get => detectorModeItem;
			set
			{
				// A null value is ignored, so clearing the selection keeps the previous item.
				if (detectorModeItem != value && value != null)
				{
					detectorModeItem = value;
					OnPropertyChanged(nameof(DetectorModeItem));
					if (ValidateDetectorMode(value))
					{
						if (AcquisitionParameters != null && AcquisitionParameters.Detector != value.Value)
						{
							// Avoid feedback loop. Could otherwise happen due to how data is sent to the microscope.
							AcquisitionParameters.Detector = detectorModeItem.Value;
						}
					}
				}
			}
		}

		public Parameter<int> AveragingItem
		{
			get => averagingItem;
			set
			{
				if (averagingItem != value && value != null)
				{
					averagingItem = value;
					OnPropertyChanged(nameof(AveragingItem));
					if (ValidateAveraging(value))
					{
						if (AcquisitionParameters != null && AcquisitionParameters.FrameCount != value.Value)
						{
							// Avoid feedback loop. Could otherwise happen due to how data is sent to the microscope.
							AcquisitionParameters.FrameCount = averagingItem.Value;
						}
					}
				}
			}
		}


		public double HighVoltage
		{
			get => highVoltage;
			set
			{
				// The tolerance comparison keeps near-identical doubles from re-notifying. The
				// write-back check below compares exactly.
				if (!DoubleEqualsWithDelta(highVoltage, value))
				{
					highVoltage = value;
					OnPropertyChanged(nameof(HighVoltage));
					if (ValidateHighVoltage(value))
					{
						if (AcquisitionParameters != null && AcquisitionParameters.HighVoltage != value)
						{
							// Avoid feedback loop. Could otherwise happen due to how data is sent to the microscope.
							AcquisitionParameters.HighVoltage = value;
						}
					}
				}
			}
		}

		public Parameter<double> BeamSpotSizeItem
		{
			get => beamSpotSizeItem;
			set
			{
				// Unlike the other item setters, this one accepts null. While a manager is
				// present, ValidateBeamSpotSize rejects null, so nothing is written back.
				if (beamSpotSizeItem != value)
				{
					beamSpotSizeItem = value;
					OnPropertyChanged(nameof(BeamSpotSizeItem));
					if (ValidateBeamSpotSize(value))
					{
						if (AcquisitionParameters != null && AcquisitionParameters.SpotSize != value.Value)
						{
							// Avoid feedback loop. Could otherwise happen due to how data is sent to the microscope.
							AcquisitionParameters.SpotSize = beamSpotSizeItem.Value;
						}
					}
				}
			}
		}

		public double Brightness
		{
			get => brightness;
			set
			{
				if (!DoubleEqualsWithDelta(brightness, value))
				{
					brightness = value;
					OnPropertyChanged(nameof(Brightness));
					// Brightness, Contrast and Vacuum write whenever validation passes, without
					// first checking whether the parameters already hold the value.
					if (ValidateBrightness(value) && AcquisitionParameters != null)
					{
						AcquisitionParameters.Brightness = value;
					}
				}
			}
		}

		public double Contrast
		{
			get => contrast;
			set
			{
				if (!DoubleEqualsWithDelta(contrast, value))
				{
					contrast = value;
					OnPropertyChanged(nameof(Contrast));
					if (ValidateContrast(value) && AcquisitionParameters != null)
					{
						AcquisitionParameters.Contrast = value;
					}
				}
			}
		}

		public Parameter<Vacuum> VacuumItem
		{
			get => vacuumItem;
			set
			{
				if (vacuumItem != value && value != null)
				{
					vacuumItem = value;
					OnPropertyChanged(nameof(VacuumItem));
					if (ValidateVacuum(value) && AcquisitionParameters != null)
					{
						AcquisitionParameters.Vacuum = vacuumItem.Value;
					}
				}
			}
		}

		public TileAcquisitionOrder AcquisitionOrder
		{
			// Reports the enum default when no tile layer is set. The setter silently drops the
			// value in that case. Change notification arrives through
			// OnCurrentTileLayerPropertyChanged.
			get => CurrentTileLayer?.TileAcquisitionOrder ?? default(TileAcquisitionOrder);
			set
			{
				if (CurrentTileLayer != null)
				{
					CurrentTileLayer.TileAcquisitionOrder = value;
				}
			}
		}

		#endregion

		#region methods

		/// <summary>
		/// By default this re-raises the parameters' property name on this view model, so bindings
		/// that use the same names refresh.
		/// </summary>
		protected virtual void HandlePropertyChanged(string propertyName)
		{
			OnPropertyChanged(propertyName);
		}

		#region validation

		protected virtual bool ValidateHfw(double value)
		{
			return value.ValueIsInLimits(TileLayerLimits.HfwLimits);
		}

		protected virtual bool ValidateResolution(ScanResolution value)
		{
			// Rejects ScanResolution.Empty and any non-positive side. For example, 0 x 768 fails
			// on its width.
			return value != ScanResolution.Empty && value.Width > 0 && value.Height > 0;
		}

		protected virtual bool ValidateHighVoltage(double value)
		{
			if (microscopeManager == null)
				return true;
			return value.ValueIsInLimits(microscopeManager.HighVoltageLimits);
		}

		protected virtual bool ValidateBeamSpotSize(Parameter<double> paramValue)
		{
			if (microscopeManager == null)
				return true;
			return paramValue != null && paramValue.Value.ValueIsInLimits(microscopeManager.SpotSizeLimits);
		}

		protected virtual bool ValidateAveraging(Parameter<int> paramValue)
		{
			// Allows 1 to 255. For example, 256 fails the upper bound and 0 fails the lower one.
			return paramValue.Value >= 1 && (paramValue.Value <= 0xFF);
		}

		protected virtual bool ValidateDetectorMode(Parameter<DetectorMode> paramValue)
		{
			if (microscopeManager == null)
				return true;
			// Whether a detector is usable is decided entirely by the manager.
			return microscopeManager.ValidateDetector(paramValue.Value);
		}

		protected bool ValidateBrightness(double value)
		{
			return value.ValueIsInLimits(new Limits<double>
			{
				Max = 1.0,
				Min = 0.0
			});
		}

		protected bool ValidateContrast(double value)
		{
			return value.ValueIsInLimits(new Limits<double>
			{
				Max = 100.0,
				Min = 0.0
			});
		}

		protected virtual bool ValidateVacuum(Parameter<Vacuum> paramValue)
		{
			if (microscopeManager == null)
				return true;
			// With a manager present, the only check is that an item is selected. Any vacuum value
			// passes.
			return paramValue != null;
		}

		#endregion

		/// <summary>
		///     Adds the rules.
		/// </summary>
		protected void AddRules()
		{
			// The message interpolates the manager's limits each time it is shown.
			Rules.Add(nameof(HighVoltage),
				() => $"High Voltage must be between {microscopeManager.HighVoltageLimits.Min} and {microscopeManager.HighVoltageLimits.Max}",
				() => ValidateHighVoltage(HighVoltage));

			Rules.Add(nameof(AveragingItem),
				() => "Averaging must be a number between 1 and 255",
				() => ValidateAveraging(AveragingItem));

			Rules.Add(nameof(BeamSpotSizeItem),
				() =>
					$"Beam intensity must be a decimal number between {microscopeManager.SpotSizeLimits.Min} and {microscopeManager.SpotSizeLimits.Max}",
				() => ValidateBeamSpotSize(BeamSpotSizeItem));

			Rules.Add(nameof(Resolution),
				() => "Resolution is given by 'Width x Height' numbers",
				() => ValidateResolution(Resolution));

			Rules.Add(nameof(DetectorModeItem),
				() => "Selected detector cannot be used in the microscope",
				() => ValidateDetectorMode(DetectorModeItem));

			Rules.Add(nameof(Brightness),
				() => "Brightness must be a number between 0.0 and 1.0",
				() => ValidateBrightness(Brightness));

			Rules.Add(nameof(Contrast),
				() => "Contrast must be a number between 0.0 and 100.0",
				() => ValidateContrast(Contrast));

			Rules.Add(nameof(VacuumItem),
				() => "Pressure not allowed.",
				() => ValidateVacuum(VacuumItem));
		}

		/// <summary>
		/// Maps each changed property name to the matching setter or Update*Item helper, so
		/// incoming values pass the same validation and echo guards as user edits.
		/// </summary>
		protected virtual void AcquisitionParameters_PropertyChanged(object sender,
			System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(IPhenomAcquisitionParameters.Resolution):
					Resolution = acquisitionParameters.Resolution;
					break;
				case nameof(IPhenomAcquisitionParameters.HighVoltage):
					HighVoltage = acquisitionParameters.HighVoltage;
					break;
				case nameof(IPhenomAcquisitionParameters.Detector):
					UpdateDetectorItem();
					break;
				case nameof(IPhenomAcquisitionParameters.SpotSize):
					UpdateBeamSizeItem();
					break;
				case nameof(IPhenomAcquisitionParameters.FrameCount):
					UpdateAvaragingItem();
					break;
				case nameof(IPhenomAcquisitionParameters.Brightness):
					Brightness = acquisitionParameters.Brightness;
					break;
				case nameof(IPhenomAcquisitionParameters.Contrast):
					Contrast = acquisitionParameters.Contrast;
					break;
				case nameof(IPhenomAcquisitionParameters.Vacuum):
					UpdateVacuumStateItem();
					break;
				default:
					break;
			}

			// Runs for every property name, including those the switch does not handle.
			HandlePropertyChanged(e.PropertyName);
		}

		protected override void OnCurrentTileLayerPropertyChanged(string propertyName)
		{
			switch (propertyName)
			{
				// nameof gives "TileAcquisitionOrder", which matches the tile layer's property
				// name; the change is re-announced under AcquisitionOrder.
				case nameof(TileAcquisitionOrder):
					OnPropertyChanged(nameof(AcquisitionOrder));
					break;
			}

			base.OnCurrentTileLayerPropertyChanged(propertyName);
		}

		protected override void ApplySettingsToMicroscope()
		{
			ApplyTileLayerSettingsViewModel.ApplySettingsToMicroscope(CurrentTileLayer, acquisitionParameters,
				microscopeManager, serviceFactory);
		}

		/// <summary>
		/// Order matters here. UpdateDetectorItem may force high vacuum on the parameters, and
		/// because this pull-in runs before the subscription exists, UpdateVacuumStateItem must run
		/// afterwards to pick up that value.
		/// </summary>
		protected virtual void UpdateParameters()
		{
			if (AcquisitionParameters != null)
			{
				Resolution = acquisitionParameters.Resolution;
				HighVoltage = acquisitionParameters.HighVoltage;
				Contrast = acquisitionParameters.Contrast;
				Brightness = acquisitionParameters.Brightness;
				UpdateDetectorItem();
				UpdateBeamSizeItem();
				UpdateAvaragingItem();
				UpdateVacuumStateItem();
			}
		}

		#region private methods

		private void UpdateDetectorItem()
		{
			// A detector missing from the presets gets an item labelled with its ToString, and the
			// item is added to AvailableDetectorModes so the selection has a matching list entry.
			var item = Presets.AvailableDetectorModes.Find(
				(preset) => preset.Value == AcquisitionParameters.Detector);

			if (item == null)
			{
				item = new Parameter<DetectorMode>(AcquisitionParameters.Detector,
					AcquisitionParameters.Detector.ToString());
				Presets.AvailableDetectorModes.Add(item);
			}

			DetectorModeItem = item;
			HandleDetectorToSetUpVacuumCotrols();
		}

		protected virtual void HandleDetectorToSetUpVacuumCotrols()
		{
			// Detectors that need SED force high vacuum on the parameters and lock vacuum editing.
			// VacuumItem catches up later through the change event or UpdateVacuumStateItem.
			if (DetectorModeItem?.Value.RequiresSed() == true)
			{
				AcquisitionParameters.Vacuum = Vacuum.High;
				CanEditVacuum = false;
			}
			else
			{
				CanEditVacuum = true;
			}
		}

		private void UpdateBeamSizeItem()
		{
			// Matching uses exact double equality. When nothing matches, an item is made from the
			// value, but unlike detectors it is not added to the preset list.
			var item = Presets.BeamSpotSizePresets.Find(
				(preset) => preset.Value == AcquisitionParameters.SpotSize);

			if (item == null)
			{
				item = new Parameter<double>(AcquisitionParameters.SpotSize,
					AcquisitionParameters.SpotSize.ToString());
			}

			BeamSpotSizeItem = item;
		}

		private void UpdateAvaragingItem()
		{
			// Same lookup as for spot size: an unmatched frame count gets an item labelled with
			// the number, and it is not stored in the presets.
			var item = Presets.AveragingPresets.Find(
				(preset) => preset.Value == AcquisitionParameters.FrameCount);

			if (item == null)
			{
				item = new Parameter<int>(AcquisitionParameters.FrameCount,
					AcquisitionParameters.FrameCount.ToString());
			}

			AveragingItem = item;
		}

		private void UpdateVacuumStateItem()
		{
			// Find returns null when no preset matches, and the VacuumItem setter ignores null, so
			// the previous selection stays.
			VacuumItem = Presets.VacuumPresets.Find(
				(preset) => preset.Value == AcquisitionParameters.Vacuum);
		}

		#endregion

		#endregion
	}
}
