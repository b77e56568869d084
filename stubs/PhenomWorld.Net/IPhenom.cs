// Stand-in for the Phenom instrument API (PhenomWorld.Net): the connection to one instrument.
// Lengths are in meters, voltages in volts, times in seconds. PropertyChanged reports changes made by anyone.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace PhenomWorld.Net
{
    public interface IPhenom : INotifyPropertyChanged
    {
        string InstrumentID { get; }
        string Address { get; }
        VersionInfo VersionInfo { get; }

        InstrumentMode InstrumentMode { get; }
        OperationalMode OperationalMode { get; }
        ExclusiveAccessStatus ExclusiveAccess { get; }

        double StageX { get; }
        double StageY { get; }
        double WD { get; set; }
        Range WDRange { get; }
        double Brightness { get; set; }
        double Contrast { get; set; }
        double HighVoltage { get; set; }
        Range HighVoltageRange { get; }
        double SpotSize { get; set; }
        Range SpotSizeRange { get; }
        double FieldWidth { get; set; }
        Range FieldWidthRange { get; }
        DetectorType Detector { get; set; }
        IReadOnlyList<DetectorType> Detectors { get; }
        Size Resolution { get; set; }
        IReadOnlyList<Size> Resolutions { get; }
        int FrameCount { get; set; }
        bool Hdr { get; set; }
        bool SedEnabled { get; }
        VacuumLevel Vacuum { get; }
        double NavCamFieldWidth { get; }

        event EventHandler<Bitmap> LiveImageAcquired;

        Task ActivateAsync(CancellationToken cancellationToken);
        Task MoveToSemAsync(CancellationToken cancellationToken);
        Task MoveToNavCamAsync(CancellationToken cancellationToken);
        void MoveTo(double x, double y);

        /// <summary>The time one frame takes at the resolution.</summary>
        TimeSpan GetScanTime(Size resolution);

        Bitmap SemAcquireImage();
        Bitmap NavCamAcquireImage();
        void StartLiveImaging();
        void StopLiveImaging();

        Task EnableSedAsync(Action<double> secondsRemaining, CancellationToken cancellationToken);
        Task SetVacuumAsync(VacuumLevel level, Action<VacuumChargeReductionState> progress, CancellationToken cancellationToken);

        /// <summary>The EDS spectrum of the field of view, over the pixels at the dwell time each.</summary>
        EdsSpectrum EdsAcquireSpectrum(double dwellTime, int pixelCount);

        void AutoFocus();
        void AutoContrastBrightness();
    }
}
