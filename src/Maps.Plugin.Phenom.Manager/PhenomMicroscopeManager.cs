/*
 * Wraps the one connected IPhenom, or none, and turns its property changes into the plug-in's
 * typed events. SetPhenom is the only place the connection changes: it moves the PropertyChanged
 * subscription to the new instance and then replays each watched property, so listeners catch up
 * at once. The read-only members fall back to neutral values offline (null, zero, Unknown or
 * unbounded limits), and the simple setters and auto-functions go through Try, which does nothing
 * offline and logs a PhenomException instead of throwing. ApplyAcquisitionParameters drives the
 * microscope through its phases in a fixed order, while it and the ApplyMicroscopeSettings
 * overloads read or write the instrument directly and need a connection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.Types;
using Maps.LoggingService;
using Maps.Plugin.Phenom.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers.DataCache;
using PhenomWorld.Net;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugin.Phenom.Manager
{
    /// <summary>
    /// The plug-in's view of the connected Phenom: its state, its events and what it is asked to do.
    /// </summary>
    public class PhenomMicroscopeManager : IPhenomMicroscopeManager, IMicroscopeManager
    {
        private readonly ITileLayerDataCache<PhenomAcquisitionParameters> tileLayerDataCache;
        /// <summary>
        /// Null while offline; only SetPhenom assigns it, which keeps the PropertyChanged
        /// subscription paired with the current instance.
        /// </summary>
        private IPhenom phenom;

        public PhenomMicroscopeManager(ITileLayerDataCache<PhenomAcquisitionParameters> tileLayerDataCache)
        {
            this.tileLayerDataCache = tileLayerDataCache;
        }

        public event EventHandler IsConnectedChanged;
        public event EventHandler ConnectionStateChanged;
        public event EventHandler<ExclusiveAccessStatus> ExclusiveLockStateChanged;
        public event EventHandler CurrentInstrumentModeChanged;
        public event EventHandler CurrentOperationalModeChanged;
        public event EventHandler<bool> IsSemReadyChanged;
        public event EventHandler<double?> WorkingDistanceChanged;
        public event EventHandler WDLimitsChanged;
        public event EventHandler<double> BrightnessChanged;
        public event EventHandler<double> ContrastChanged;

        public IPhenom Phenom => phenom;

        public bool IsConnected => phenom != null;

        /// <summary>
        /// Comparing with true turns the offline null into false.
        /// </summary>
        public bool IsLockedByExternalProcess => phenom?.ExclusiveAccess.IsTaken == true;

        public string LockMessage => phenom?.ExclusiveAccess.Owner;

        public InstrumentMode? CurrentInstrumentMode => phenom?.InstrumentMode;

        public OperationalMode CurrentOperationalMode => phenom?.OperationalMode ?? OperationalMode.Unknown;

        /// <summary>
        /// False offline: CurrentInstrumentMode is then null, and null never equals
        /// InstrumentMode.Operational.
        /// </summary>
        public bool IsSemDeviceReady => CurrentInstrumentMode == InstrumentMode.Operational && CurrentOperationalMode == OperationalMode.SEM;

        /// <summary>
        /// The stage coordinates are read as metres.
        /// </summary>
        public Position? CurrentStagePosition => phenom == null
            ? (Position?)null
            : new Position(Length.FromMeters(phenom.StageX), Length.FromMeters(phenom.StageY));

        public double? WorkingDistance => phenom?.WD;

        /// <summary>
        /// Offline this is 0, and so is Contrast, which is what their events carry when the
        /// connection drops.
        /// </summary>
        public double Brightness => phenom?.Brightness ?? 0;

        public double Contrast => phenom?.Contrast ?? 0;

        /// <summary>
        /// Offline no limits are known, and none apply.
        /// </summary>
        public Limits<double> WDLimits => ToLimits(phenom?.WDRange);

        public Limits<double> HighVoltageLimits => ToLimits(phenom?.HighVoltageRange);

        public Limits<double> SpotSizeLimits => ToLimits(phenom?.SpotSizeRange);

        public Limits<double> FieldWidthLimits => ToLimits(phenom?.FieldWidthRange);

        /// <summary>
        /// Null offline, not an empty list, and a new list is built on each read.
        /// </summary>
        public IEnumerable<ScanResolution> AvailableResolutions =>
            phenom?.Resolutions.Select(size => new ScanResolution(size.Width, size.Height)).ToList();

        /// <summary>
        /// PhenomWorld.Net offers no scan rotation.
        /// </summary>
        public bool CanSetScanRotation => false;

        public bool ValidateDetector(DetectorMode detectorMode)
        {
            // Offline any detector passes; online the cast maps by underlying value, so
            // DetectorMode's members must keep the positions of DetectorType's.
            return phenom == null || phenom.Detectors.Contains((DetectorType)detectorMode);
        }

        public void SetPhenom(IPhenom value)
        {
            // Setting the same instance, or null twice, changes nothing and raises no events.
            if (phenom == value)
            {
                return;
            }
            if (phenom != null)
            {
                // The old instance is unhooked first, so a replaced Phenom no longer drives this
                // manager's events.
                phenom.PropertyChanged -= Phenom_PropertyChanged;
            }
            phenom = value;
            if (phenom != null)
            {
                phenom.PropertyChanged += Phenom_PropertyChanged;
            }

            IsConnectedChanged?.Invoke(this, EventArgs.Empty);
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
            WDLimitsChanged?.Invoke(this, EventArgs.Empty);
            // Replays the six watched properties through the handler so listeners get current
            // values; after SetPhenom(null), for example, WorkingDistanceChanged carries null,
            // BrightnessChanged and ContrastChanged carry 0, ExclusiveLockStateChanged carries
            // null and IsSemReadyChanged fires twice with false.
            foreach (var propertyName in new[] { nameof(IPhenom.InstrumentMode), nameof(IPhenom.OperationalMode), nameof(IPhenom.ExclusiveAccess),
                         nameof(IPhenom.WD), nameof(IPhenom.Brightness), nameof(IPhenom.Contrast) })
            {
                Phenom_PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public async Task ActivateAndMoveToSemAsync(CancellationToken cancellationToken)
        {
            // The move to SEM starts only once activation has finished; both steps take the same
            // token.
            await phenom.ActivateAsync(cancellationToken);
            await phenom.MoveToSemAsync(cancellationToken);
        }

        public void SetWorkingDistance(double workingDistance)
        {
            // Offline the call is skipped; a PhenomException is logged with "set the WD" and not
            // rethrown, and the other setters and auto-functions below follow the same path.
            Try(connected => connected.WD = workingDistance, "set the WD");
        }

        public void SetBrightess(double brightness)
        {
            Try(connected => connected.Brightness = brightness, "set the brightness");
        }

        public void SetContrast(double contrast)
        {
            Try(connected => connected.Contrast = contrast, "set the contrast");
        }

        public void RunAutoFocus()
        {
            Try(connected => connected.AutoFocus(), "run auto focus");
        }

        public void RunAutoContrastBrightess()
        {
            Try(connected => connected.AutoContrastBrightness(), "run auto contrast/brightness");
        }

        /// <summary>
        /// Gives the tile layer's parameters the microscope's current values; the field width stays the layer's tile HFW.
        /// </summary>
        public void ApplyMicroscopeSettings(ITileLayer tileLayer)
        {
            // The overload below overwrites Hfw with the microscope's field width, so the tile HFW
            // has to be written after it, never before.
            var acquisitionParameters = tileLayerDataCache.GetParameters(tileLayer);
            ApplyMicroscopeSettings(acquisitionParameters);
            acquisitionParameters.Hfw = tileLayer.TileHfw.Meters;
        }

        /// <summary>
        /// Gives the parameters the microscope's current values.
        /// </summary>
        public void ApplyMicroscopeSettings(PhenomAcquisitionParameters acquisitionParameters)
        {
            // Detector and Vacuum are converted by underlying value, relying on the enums in
            // Types.cs keeping PhenomWorld.Net's order.
            acquisitionParameters.Resolution = new ScanResolution(phenom.Resolution.Width, phenom.Resolution.Height);
            acquisitionParameters.Hdr = phenom.Hdr;
            acquisitionParameters.Detector = (DetectorMode)phenom.Detector;
            acquisitionParameters.FrameCount = phenom.FrameCount;
            acquisitionParameters.HighVoltage = phenom.HighVoltage;
            acquisitionParameters.SpotSize = phenom.SpotSize;
            acquisitionParameters.Brightness = phenom.Brightness;
            acquisitionParameters.Contrast = phenom.Contrast;
            acquisitionParameters.Vacuum = (Vacuum)phenom.Vacuum;
            acquisitionParameters.Hfw = phenom.FieldWidth;
        }

        /// <summary>
        /// Applies the parameters phase by phase, at the layer's tile HFW; the jobs give no tracker.
        /// </summary>
        public void ApplyAcquisitionParameters(ITileLayer tileLayer, IPhenomAcquisitionParameters acquisitionParameters,
            IApplyParametersTracker tracker, CancellationToken cancellationToken)
        {
            try
            {
                // The SED is enabled first, only for the SE detector mode; the call blocks until
                // done, and the remaining seconds reach the tracker only when it is also an
                // ISedStateTracker.
                if (acquisitionParameters.Detector.RequiresSed())
                {
                    tracker?.UpdatePhase(ApplyPhase.EnableSed);
                    phenom.EnableSedAsync(seconds => (tracker as ISedStateTracker)?.UpdateTimeRemainingToEnableSed(seconds), cancellationToken)
                        .GetAwaiter().GetResult();
                }

                // The vacuum phase runs only when the wanted level differs from the current one,
                // and it blocks until the level is reached.
                if ((VacuumLevel)acquisitionParameters.Vacuum != phenom.Vacuum)
                {
                    tracker?.UpdatePhase(ApplyPhase.SetVacuum);
                    if (phenom.Detector == DetectorType.Sed)
                    {
                        // The SED works in high vacuum alone: the tile set's detector takes its place first
                        phenom.Detector = (DetectorType)acquisitionParameters.Detector;
                    }
                    phenom.SetVacuumAsync((VacuumLevel)acquisitionParameters.Vacuum,
                        state => (tracker as IVacuumStateTracker)?.UpdateVacuumState(acquisitionParameters.Vacuum, state),
                        cancellationToken).GetAwaiter().GetResult();
                }

                // Hfw is written into the given parameters object itself, so the caller sees the
                // tile HFW too, and SetAcquisitionParameters then sends it as the field width.
                tracker?.UpdatePhase(ApplyPhase.SetAcquisitionParameters);
                acquisitionParameters.Hfw = tileLayer.TileHfw.Meters;
                SetAcquisitionParameters(acquisitionParameters);

                tracker?.UpdatePhase(ApplyPhase.SetScanrate);
                SetScanrate(acquisitionParameters);

                tracker?.UpdatePhase(ApplyPhase.SetWd);
                // The working distance is taken for the position of the tile at [0, 0]; when the
                // focus settings give none, the WD stays as it is. At 0.0045 m the description
                // reads "Setting WD to 4.500 mm...".
                var workingDistance = acquisitionParameters.FocusSettings.GetWorkingDistance(tileLayer.Tiles[0, 0].Position);
                if (workingDistance.HasValue)
                {
                    tracker?.UpdateDescription($"Setting WD to {workingDistance * 1e3:0.000} mm...");
                    phenom.WD = workingDistance.Value;
                }
            }
            catch (PhenomException exception)
            {
                // A PhenomException from any phase leaves as a MapsPhenomException with the same
                // message; exceptions of other types pass through unchanged.
                throw new MapsPhenomException(exception.Message, exception);
            }
        }

        /// <summary>
        /// Sets the microscope's detector, beam, image and scan parameters.
        /// </summary>
        public void SetAcquisitionParameters(IPhenomAcquisitionParameters acquisitionParameters)
        {
            phenom.Detector = (DetectorType)acquisitionParameters.Detector;
            phenom.HighVoltage = acquisitionParameters.HighVoltage;
            phenom.SpotSize = acquisitionParameters.SpotSize;
            phenom.Brightness = acquisitionParameters.Brightness;
            phenom.Contrast = acquisitionParameters.Contrast;
            phenom.FieldWidth = acquisitionParameters.Hfw;
            // The scan resolution becomes a System.Drawing.Size for PhenomWorld.Net.
            phenom.Resolution = new Size(acquisitionParameters.Resolution.Width, acquisitionParameters.Resolution.Height);
        }

        /// <summary>
        /// Sets the frames the microscope averages and its dynamic range.
        /// </summary>
        public void SetScanrate(IPhenomAcquisitionParameters acquisitionParameters)
        {
            // Both values are written straight to the connected instrument; offline this throws,
            // unlike the Try-based setters.
            phenom.FrameCount = acquisitionParameters.FrameCount;
            phenom.Hdr = acquisitionParameters.Hdr;
        }

        private static Limits<double> ToLimits(PhenomWorld.Net.Range? range)
        {
            // A missing range, as when offline, gives negative to positive infinity, so no value
            // is ever clipped then.
            return new Limits<double>
            {
                Min = range?.Min ?? double.NegativeInfinity,
                Max = range?.Max ?? double.PositiveInfinity,
            };
        }

        /// <summary>
        /// Runs the action only when connected; what names the action in the log message.
        /// </summary>
        private void Try(Action<IPhenom> action, string what)
        {
            try
            {
                if (phenom != null)
                {
                    action(phenom);
                }
            }
            catch (PhenomException exception)
            {
                Log.Error(this, $"The Phenom could not {what}", exception);
            }
        }

        private void Phenom_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property names not listed here are ignored; either mode change also recomputes
            // IsSemDeviceReady, since it depends on both.
            switch (e.PropertyName)
            {
                case nameof(IPhenom.InstrumentMode):
                    CurrentInstrumentModeChanged?.Invoke(this, EventArgs.Empty);
                    IsSemReadyChanged?.Invoke(this, IsSemDeviceReady);
                    break;
                case nameof(IPhenom.OperationalMode):
                    CurrentOperationalModeChanged?.Invoke(this, EventArgs.Empty);
                    IsSemReadyChanged?.Invoke(this, IsSemDeviceReady);
                    break;
                case nameof(IPhenom.ExclusiveAccess):
                    // Offline this passes null as the lock status.
                    ExclusiveLockStateChanged?.Invoke(this, phenom?.ExclusiveAccess);
                    break;
                case nameof(IPhenom.WD):
                    WorkingDistanceChanged?.Invoke(this, WorkingDistance);
                    break;
                case nameof(IPhenom.Brightness):
                    BrightnessChanged?.Invoke(this, Brightness);
                    break;
                case nameof(IPhenom.Contrast):
                    ContrastChanged?.Invoke(this, Contrast);
                    break;
            }
        }
    }
}
