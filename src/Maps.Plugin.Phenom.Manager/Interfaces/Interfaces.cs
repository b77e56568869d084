using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.Types;
using Maps.Plugins.Interfaces;
using PhenomWorld.Net;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugin.Phenom.Manager.Interfaces
{
    public interface IPhenomMicroscopeManager
    {
        /// <summary>
        /// Applies a tile layer's acquisition parameters to the microscope, phase by phase; the SED and vacuum
        /// phases can be cancelled.
        /// </summary>
        void ApplyAcquisitionParameters(ITileLayer tileLayer, IPhenomAcquisitionParameters acquisitionParameters,
            IApplyParametersTracker tracker, CancellationToken cancellationToken);
    }

    public interface IPhenomAcquisitionParameters : INotifyPropertyChanged
    {
        ScanResolution Resolution { get; set; }
        bool Hdr { get; set; }
        DetectorMode Detector { get; set; }
        int FrameCount { get; set; }
        double HighVoltage { get; set; }
        double SpotSize { get; set; }
        double Brightness { get; set; }
        double Contrast { get; set; }
        Vacuum Vacuum { get; set; }
        double Hfw { get; set; }
        IFocusSettings FocusSettings { get; }
    }

    /// <summary>
    /// The parameters of a tile set template: each Use flag tells whether its value is written to the microscope.
    /// </summary>
    public interface IPhenomTemplateAcquisitionParamaters : IPhenomAcquisitionParameters
    {
        bool UseFrameCount { get; set; }
        bool UseDetector { get; set; }
        bool UseHdr { get; set; }
        bool UseHighVoltage { get; set; }
        bool UseSpotSize { get; set; }
        bool UseHfw { get; set; }
        bool UseScanResolution { get; set; }
        bool UseContrast { get; set; }
        bool UseBrightness { get; set; }
        bool UseVacuum { get; set; }
    }

    public interface IPhenomTileLayerManager
    {
        ITileLayerLimits GetLimits(ITileLayer tileLayer);

        Task<TimeSpan?> EstimateSingleTileAcquisitionTimeAsync(ITileLayer tileLayer);
    }

    public interface IPhenomTileLayerLimits : ITileLayerLimits
    {
        Limits<double> HfwLimits { get; }

        /// <summary>
        /// The HFW range in which tiles stitch without distortion.
        /// </summary>
        Limits<double> SafeHwLimits { get; }
    }

    public interface IApplyParametersTracker
    {
        void UpdatePhase(ApplyPhase phase);

        void UpdateDescription(string description);
    }

    public interface ISedStateTracker
    {
        void UpdateTimeRemainingToEnableSed(double timeRemainingSeconds);
    }

    public interface IVacuumStateTracker
    {
        void UpdateVacuumState(Vacuum targetVacuum, VacuumChargeReductionState? vacuumState);
    }
}
