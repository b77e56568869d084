using System;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using PhenomWorld.Net;
using Decimal = Maps.Common.Types.Decimal;

namespace Maps.Plugin.Phenom.ViewModels
{
    /// <summary>
    /// TileSet template edit view model
    /// </summary>
    public class TileSetTemplateViewModel : TileSetEditViewModelBase
    {
        /// <summary>
        /// Template whose values and Use* flags this view model edits.
        /// </summary>
        private readonly ITileSetTemplate tileSetTemplate;

        /// <summary>
        /// Limits are taken from the template rather than from its tile layer.
        /// </summary>
        public TileSetTemplateViewModel(ITileSetTemplate tileSetTemplate, PhenomMicroscopeManager microscopeManager, PhenomTileLayerManager tileLayerManager, IServiceLocator serviceFactory)
            : base(microscopeManager, tileLayerManager, serviceFactory, tileSetTemplate.TileLayer, tileLayerManager.GetLimits(tileSetTemplate))
        {
            this.tileSetTemplate = tileSetTemplate;
            
            // Null unless the template holds PhenomAcquisitionParameters. The Use* getters then
            // read false.
            AcquisitionParameters = tileSetTemplate.PluginParametersObject as PhenomAcquisitionParameters;
        }

        /// <summary>
        /// Get the acquisition parameters object as an IPhenomTemplateAcquisitionParamaters interface type.
        /// </summary>
        private IPhenomTemplateAcquisitionParamaters TemplateAcquisitionParamaters => AcquisitionParameters as IPhenomTemplateAcquisitionParamaters;

        /// <summary>
        /// Whether the object is factory installed.
        /// </summary>
        public bool IsFactoryTemplate => tileSetTemplate.IsFactory;


        /// <summary>
        /// Get or set whether the Frame Count is to be written with the capture parameters to the microscope
        /// before tile acquisition.
        /// </summary>
        public bool UseFrameCount
        {
            // Each Use* flag marks whether that value is sent to the microscope. Getters read
            // false without template parameters; setters expect them to exist.
            get => TemplateAcquisitionParamaters?.UseFrameCount == true;
            set
            {
                if (TemplateAcquisitionParamaters.UseFrameCount != value)
                {
                    TemplateAcquisitionParamaters.UseFrameCount = value;
                    OnPropertyChanged(nameof(UseFrameCount));
                }
            }
        }

        /// <summary>
        /// Get or set whether the detector is to be written with the capture parameters to the microscope
        /// before tile acquisition.
        /// </summary>
        public bool UseDetector
        {
            get => TemplateAcquisitionParamaters?.UseDetector == true;
            set
            {
                if (TemplateAcquisitionParamaters.UseDetector != value)
                {
                    TemplateAcquisitionParamaters.UseDetector = value;
                    // When the Detector is checked, the window needs to update to reflect the new requirements on the vacuum controls
                    HandleDetectorToSetUpVacuumCotrols();
                    OnPropertyChanged(nameof(UseDetector));
                }
            }
        }

        /// <summary>
        /// Get or set whether HDR mode is to be written with the capture parameters to the microscope
        /// before tile acquisition.
        /// </summary>
        public bool UseHdr
        {
            get => TemplateAcquisitionParamaters?.UseHdr == true;
            set
            {
                if (TemplateAcquisitionParamaters.UseHdr != value)
                {
                    TemplateAcquisitionParamaters.UseHdr = value;
                    OnPropertyChanged(nameof(UseHdr));
                }
            }
        }

        /// <summary>
        /// Get or set whether High Voltage is to be written with the capture parameters to the microscope
        /// before tile acquisition.
        /// </summary>
        public bool UseHighVoltage
        {
            get => TemplateAcquisitionParamaters?.UseHighVoltage == true;
            set
            {
                if (TemplateAcquisitionParamaters.UseHighVoltage != value)
                {
                    TemplateAcquisitionParamaters.UseHighVoltage = value;
                    OnPropertyChanged(nameof(UseHighVoltage));
                }
            }
        }

        /// <summary>
        /// Get or set whether SpotSize is to be written with the capture parameters to the microscope
        /// before tile acquisition.
        /// </summary>
        public bool UseSpotSize
        {
            get => TemplateAcquisitionParamaters?.UseSpotSize == true;
            set
            {
                if (TemplateAcquisitionParamaters.UseSpotSize != value)
                {
                    TemplateAcquisitionParamaters.UseSpotSize = value;
                    OnPropertyChanged(nameof(UseSpotSize));
                }
            }
        }

        /// <summary>
        /// Get or set whether HFW is to be written with the capture parameters to the microscope
        /// before tile acquisition.
        /// </summary>
        public bool UseHfw
        {
            get => TemplateAcquisitionParamaters?.UseHfw == true;
            set
            {
                if (TemplateAcquisitionParamaters.UseHfw != value)
                {
                    TemplateAcquisitionParamaters.UseHfw = value;
                    OnPropertyChanged(nameof(UseHfw));
                }
            }
        }

        /// <summary>
        /// Get or set whether Scan Resolution is to be written with the capture parameters to the microscope
        /// before tile acquisition.
        /// </summary>
        public bool UseScanResolution
        {
            get => TemplateAcquisitionParamaters?.UseScanResolution == true;
            set
            {
                if (TemplateAcquisitionParamaters.UseScanResolution != value)
                {
                    TemplateAcquisitionParamaters.UseScanResolution = value;
                    OnPropertyChanged(nameof(UseScanResolution));
                }
            }
        }

        /// <summary>
        /// Get or set whether Contrast is to be written with the capture parameters to the microscope
        /// before tile acquisition.
        /// </summary>
        public bool UseContrast
        {
            get => TemplateAcquisitionParamaters?.UseContrast == true;
            set
            {
                if (TemplateAcquisitionParamaters.UseContrast != value)
                {
                    TemplateAcquisitionParamaters.UseContrast = value;
                    OnPropertyChanged(nameof(UseContrast));
                }
            }
        }
        /// <summary>
        /// Get or set whether Brightness is to be written with the capture parameters to the microscope
        /// before tile acquisition.
        /// </summary>
        public bool UseBrightness
        {
            get => TemplateAcquisitionParamaters?.UseBrightness == true;
            set
            {
                if (TemplateAcquisitionParamaters.UseBrightness != value)
                {
                    TemplateAcquisitionParamaters.UseBrightness = value;
                    OnPropertyChanged(nameof(UseBrightness));
                }
            }
        }

        /// <summary>
        /// Get or set whether vacuum is to be written with the capture parameters to the microscope
        /// before tile acquisition.
        /// </summary>
        public bool UseVacuum
        {
            get => TemplateAcquisitionParamaters?.UseVacuum == true;
            set
            {
                if (TemplateAcquisitionParamaters.UseVacuum != value)
                {
                    TemplateAcquisitionParamaters.UseVacuum = value;
                    OnPropertyChanged(nameof(UseVacuum));
                }
            }
        }


        /// <summary>
        /// Get or set the HFW value in the underlying parameters object used by the plugin manager
        /// when acquiring images before tile acquisition.
        /// </summary>
        public double Hfw
        {
            get => AcquisitionParameters.Hfw;
            set
            {
                // Throws instead of storing an out-of-range HFW. When UseHfw is off, any value is
                // accepted.
                if (!ValidateHfw(value))
                {
                    throw new ValidationException($"Tile HFW must a value between {CurrentTileLayerLimits.TileHfwMin} and {CurrentTileLayerLimits.TileHfwMax}.");
                }

                if (!Decimal.DoubleEqualsWithDelta(AcquisitionParameters.Hfw, value))
                {
                    AcquisitionParameters.Hfw = value;
                    OnPropertyChanged(nameof(Hfw));
                }
            }
        }

        /// <summary>
        /// Checks are skipped for values that will not be written to the microscope. Passing the
        /// check also lets the base setters store the value. For example, with UseScanResolution
        /// off, a 0 x 0 resolution is passed on to the layer.
        /// </summary>
        protected override bool ValidateHfw(double value) =>
            !UseHfw || base.ValidateHfw(value);

        protected override bool ValidateResolution(ScanResolution value) =>
            !UseScanResolution || base.ValidateResolution(value);

        protected override bool ValidateHighVoltage(double value) =>
            !UseHighVoltage || base.ValidateHighVoltage(value);

        protected override bool ValidateBeamSpotSize(Parameter<double> paramValue) =>
            !UseSpotSize || base.ValidateBeamSpotSize(paramValue);

        protected override bool ValidateAveraging(Parameter<int> paramValue) =>
            !UseFrameCount || base.ValidateAveraging(paramValue);

        /// <summary>
        /// Vacuum and detector are always accepted for templates.
        /// </summary>
        protected override bool ValidateVacuum(Parameter<Vacuum> paramValue) => true;
        protected override bool ValidateDetectorMode(Parameter<DetectorMode> paramValue) => true;

        /// <summary>
        /// When the Detector parameter is checked, the window needs to udpate to reflect the new requirements on the vacuum controls
        /// </summary>
        protected override void HandleDetectorToSetUpVacuumCotrols()
        {
            // Vacuum is forced only when the detector is part of the template and requires SED.
            // Otherwise the control stays editable.
            if (UseDetector)
            {
                if (DetectorModeItem?.Value.RequiresSed() == true)
                {
                    // In case the locked detector changes at some point to FSD, the
                    // parameters object still has it locked to vacuum (not applicable)
                    AcquisitionParameters.Vacuum = Vacuum.High;
                    // Turning UseVacuum on makes the forced High vacuum be written together with
                    // the detector.
                    UseVacuum = true;
                    CanEditVacuum = false;
                    return;
                }
            }
            CanEditVacuum = true;
        }
        /// <summary>
        /// Grid and HFW bounds come from the limits of the current tile layer.
        /// </summary>
        public uint TilesMax => CurrentTileLayerLimits.TilesMax;
        public uint ColumnsMin => CurrentTileLayerLimits.ColumnsMin;
        public uint ColumnsMax => CurrentTileLayerLimits.ColumnsMax;
        public uint RowsMin => CurrentTileLayerLimits.RowsMin;
        public uint RowsMax => CurrentTileLayerLimits.RowsMax;
        /// <summary>
        /// Overlap is a fraction of the tile with fixed bounds: 0.8 means 80 %.
        /// </summary>
        public double OverlapMax => 0.8;
        public double OverlapMin => 0.0;
        public Length TileHfwMin => CurrentTileLayerLimits.TileHfwMin;
        public Length TileHfwMax => CurrentTileLayerLimits.TileHfwMax;
    }
}
