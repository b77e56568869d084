// Stand-in for the Phenom instrument API (PhenomWorld.Net): simulated instruments, in-process and with no
// network. Which instruments exist comes from a setting. Each works from its state; its images are computed
// from the stage position, field width, resolution, focus and detector over a synthetic sample.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PhenomWorld.Net
{
    public class Phenom : IPhenom
    {
        private static readonly List<Phenom> instruments = new List<Phenom>();
        private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(50);
        private const double PixelDwellTime = 1e-7;
        private const double Aperture = 0.02;
        private static readonly Range StageRange = new Range(-25e-3, 25e-3);

        private readonly string user;
        private readonly string password;
        private Timer liveTimer;
        private int acquisitions;
        private InstrumentMode instrumentMode = InstrumentMode.Operational;
        private OperationalMode operationalMode = OperationalMode.SEM;
        private ExclusiveAccessStatus exclusiveAccess = new ExclusiveAccessStatus(null);
        private double stageX, stageY, wd = 5.5e-3, brightness = 0.5, contrast = 50, highVoltage = 15000, spotSize = 3.3, fieldWidth = 100e-6;
        private DetectorType detector;
        private Size resolution = new Size(960, 600);
        private int frameCount = 16;
        private bool hdr, sedEnabled;
        private VacuumLevel vacuum;

        public Phenom(string instrumentId, string address, string user = null, string password = null, params DetectorType[] detectors)
        {
            InstrumentID = instrumentId;
            Address = address;
            this.user = user;
            this.password = password;
            Detectors = detectors.Length > 0 ? detectors : (DetectorType[])Enum.GetValues(typeof(DetectorType));
        }

        /// <summary>The simulated instruments.</summary>
        public static IReadOnlyList<Phenom> Instruments => instruments;

        /// <summary>Simulates the instruments a setting names: "id=address[,user,password]", separated by ';'.</summary>
        public static void Simulate(string setting)
        {
            instruments.Clear();
            foreach (var entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split('=');
                var fields = parts[1].Split(',').Select(field => field.Trim()).ToArray();
                instruments.Add(new Phenom(parts[0].Trim(), fields[0], fields.ElementAtOrDefault(1), fields.ElementAtOrDefault(2)));
            }
        }

        public static Task<IReadOnlyList<PhenomId>> FindAsync() =>
            Task.Run(() => (IReadOnlyList<PhenomId>)instruments.Select(phenom => new PhenomId(phenom.InstrumentID, phenom.Address)).ToList());

        public static IPhenom Connect(string address, string user, string password)
        {
            var phenom = instruments.FirstOrDefault(instrument => instrument.Address == address) ??
                         throw new PhenomException($"No Phenom answers at {address}");
            if (phenom.user != null && (phenom.user != user || phenom.password != password))
            {
                throw new PhenomException("Access denied: wrong user or password");
            }
            return phenom;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<Bitmap> LiveImageAcquired;

        public string InstrumentID { get; }
        public string Address { get; }
        /// <summary>
        /// The version and model are a fixed value in this stub, the same for every simulated
        /// instrument, whereas a real connection reports what the instrument it reaches is running.
        /// </summary>
        public VersionInfo VersionInfo { get; } = new VersionInfo("6.8.0 (simulated)", "Phenom XL");

        public InstrumentMode InstrumentMode
        {
            get => instrumentMode;
            private set => Set(ref instrumentMode, value);
        }

        public OperationalMode OperationalMode
        {
            get => operationalMode;
            private set => Set(ref operationalMode, value);
        }

        public ExclusiveAccessStatus ExclusiveAccess
        {
            get => exclusiveAccess;
            private set => Set(ref exclusiveAccess, value);
        }

        public double StageX => stageX;
        public double StageY => stageY;
        public Range WDRange { get; } = new Range(1e-3, 12e-3);
        public Range HighVoltageRange { get; } = new Range(4800, 20000);
        public Range SpotSizeRange { get; } = new Range(1, 10);
        public Range FieldWidthRange { get; } = new Range(1e-6, 2e-3);
        public IReadOnlyList<DetectorType> Detectors { get; }
        public double NavCamFieldWidth => 8e-3;

        public IReadOnlyList<Size> Resolutions { get; } = new[]
        {
            new Size(960, 600), new Size(1920, 1200), new Size(3840, 2400), new Size(456, 456), new Size(512, 512),
            new Size(684, 684), new Size(1024, 1024), new Size(2048, 2048),
        };

        public double WD
        {
            get => wd;
            set => Set(ref wd, Check(value, WDRange, "WD"));
        }

        public double Brightness
        {
            get => brightness;
            set => Set(ref brightness, Check(value, new Range(0, 1), "Brightness"));
        }

        public double Contrast
        {
            get => contrast;
            set => Set(ref contrast, Check(value, new Range(0, 100), "Contrast"));
        }

        public double HighVoltage
        {
            get => highVoltage;
            set => Set(ref highVoltage, Check(value, HighVoltageRange, "High voltage"));
        }

        public double SpotSize
        {
            get => spotSize;
            set => Set(ref spotSize, Check(value, SpotSizeRange, "Spot size"));
        }

        public double FieldWidth
        {
            get => fieldWidth;
            set => Set(ref fieldWidth, Check(value, FieldWidthRange, "Field width"));
        }

        public DetectorType Detector
        {
            get => detector;
            set
            {
                if (!Detectors.Contains(value))
                {
                    throw new PhenomException($"This Phenom has no {value} detector");
                }
                if (value == DetectorType.Sed && (!SedEnabled || Vacuum != VacuumLevel.High))
                {
                    throw new PhenomException("The SED needs to be enabled, in high vacuum");
                }
                Set(ref detector, value);
            }
        }

        public Size Resolution
        {
            get => resolution;
            set => Set(ref resolution, Resolutions.Contains(value) ? value : throw new PhenomException($"Resolution {value} is not offered"));
        }

        public int FrameCount
        {
            get => frameCount;
            set => Set(ref frameCount, (int)Check(value, new Range(1, 255), "Frame count"));
        }

        public bool Hdr
        {
            get => hdr;
            set => Set(ref hdr, value);
        }

        public bool SedEnabled
        {
            get => sedEnabled;
            private set => Set(ref sedEnabled, value);
        }

        public VacuumLevel Vacuum
        {
            get => vacuum;
            private set => Set(ref vacuum, value);
        }

        public async Task ActivateAsync(CancellationToken cancellationToken)
        {
            if (InstrumentMode == InstrumentMode.Operational)
            {
                return;
            }
            if (InstrumentMode != InstrumentMode.Standby)
            {
                throw new PhenomException($"The Phenom cannot be activated in {InstrumentMode} mode");
            }
            await Task.Delay(Step + Step, cancellationToken);
            InstrumentMode = InstrumentMode.Operational;
        }

        public Task MoveToSemAsync(CancellationToken cancellationToken) =>
            MoveAsync(OperationalMode.MovingToSem, OperationalMode.SEM, cancellationToken);

        public Task MoveToNavCamAsync(CancellationToken cancellationToken) =>
            MoveAsync(OperationalMode.MovingToNavCam, OperationalMode.NavCam, cancellationToken);

        /// <summary>Someone at the instrument unloads the sample.</summary>
        public Task UnloadAsync(CancellationToken cancellationToken) =>
            MoveAsync(OperationalMode.Unloading, OperationalMode.Unloaded, cancellationToken);

        /// <summary>Someone at the instrument changes its mode; off its operational mode, the sample's place is unknown.</summary>
        public void SetInstrumentMode(InstrumentMode mode)
        {
            InstrumentMode = mode;
            if (mode != InstrumentMode.Operational)
            {
                OperationalMode = OperationalMode.Unknown;
            }
        }

        /// <summary>Another program takes the instrument for itself, or with null gives it back.</summary>
        public void SetExclusiveAccess(string owner) => ExclusiveAccess = new ExclusiveAccessStatus(owner);

        public void MoveTo(double x, double y)
        {
            Set(ref stageX, Check(x, StageRange, "Stage X"), nameof(StageX));
            Set(ref stageY, Check(y, StageRange, "Stage Y"), nameof(StageY));
        }

        public TimeSpan GetScanTime(Size resolution) => TimeSpan.FromTicks((long)(resolution.Width * resolution.Height * PixelDwellTime * TimeSpan.TicksPerSecond));

        public Bitmap SemAcquireImage()
        {
            RequireMode(OperationalMode.SEM);
            OperationalMode = OperationalMode.Acquisition;
            try
            {
                return Render(Resolution.Width, Resolution.Height, FrameCount, FieldWidth, false);
            }
            finally
            {
                OperationalMode = OperationalMode.SEM;
            }
        }

        public Bitmap NavCamAcquireImage()
        {
            RequireMode(OperationalMode.NavCam);
            return Render(640, 480, 1, NavCamFieldWidth, true);
        }

        public void StartLiveImaging() => liveTimer = liveTimer ?? new Timer(_ =>
        {
            if (OperationalMode == OperationalMode.SEM)
            {
                LiveImageAcquired?.Invoke(this, Render(240, 150, 1, FieldWidth, false));
            }
        }, null, TimeSpan.Zero, Step + Step);

        public void StopLiveImaging()
        {
            liveTimer?.Dispose();
            liveTimer = null;
        }

        public async Task EnableSedAsync(Action<double> secondsRemaining, CancellationToken cancellationToken)
        {
            for (var step = SedEnabled ? 0 : 5; step > 0; step--)
            {
                secondsRemaining?.Invoke(step * Step.TotalSeconds);
                await Task.Delay(Step, cancellationToken);
            }
            SedEnabled = true;
        }

        public async Task SetVacuumAsync(VacuumLevel level, Action<VacuumChargeReductionState> progress, CancellationToken cancellationToken)
        {
            if (level != VacuumLevel.High && Detector == DetectorType.Sed)
            {
                throw new PhenomException("The SED needs high vacuum");
            }
            const int steps = 5;
            var from = Pressure(Vacuum);
            for (var step = 0; step < steps && level != Vacuum; step++)
            {
                progress?.Invoke(new VacuumChargeReductionState(new ProgressInfo(100.0 * step / steps, (steps - step) * Step.TotalSeconds),
                    from + (Pressure(level) - from) * step / steps));
                await Task.Delay(Step, cancellationToken);
            }
            Vacuum = level;
        }

        /// <summary>The sample's composition under the field of view: silicate grains of varying iron in carbon.</summary>
        public EdsSpectrum EdsAcquireSpectrum(double dwellTime, int pixelCount)
        {
            RequireMode(OperationalMode.SEM);
            var grain = Math.Max(0, Math.Min(1, Sample.Material(StageX, StageY, FieldWidth)));
            var composition = new Dictionary<string, double> { ["C"] = 1 - grain, ["O"] = grain, ["Si"] = grain / 2, ["Fe"] = grain * grain };
            return EdsSpectrum.Emit(composition, HighVoltage, dwellTime * pixelCount * 1e4);
        }

        /// <summary>Focuses on the sample's surface under the beam.</summary>
        public void AutoFocus()
        {
            RequireMode(OperationalMode.SEM);
            WD = Math.Max(WDRange.Min, Math.Min(WDRange.Max, Sample.FocusWd(StageX, StageY)));
        }

        /// <summary>Spreads the signal of the field of view over the grey levels.</summary>
        public void AutoContrastBrightness()
        {
            RequireMode(OperationalMode.SEM);
            var pixel = FieldWidth / 64;
            var detail = Detail(pixel);
            var signals = (from i in Enumerable.Range(0, 64) from j in Enumerable.Range(0, 40)
                select Signal(StageX + (i - 32) * pixel, StageY + (j - 20) * pixel, pixel, detail)).ToList();
            var mean = signals.Average();
            var deviation = Math.Sqrt(signals.Average(signal => (signal - mean) * (signal - mean)));
            Contrast = Math.Min(100, 50 * 0.15 / Math.Max(deviation, 1e-3));
            Brightness = Math.Max(0, Math.Min(1, 0.5 - Contrast / 50 * (mean - 0.5)));
        }

        private static double Pressure(VacuumLevel level) => level == VacuumLevel.High ? 0.1 : level == VacuumLevel.Medium ? 10 : 60;

        private static double Check(double value, Range range, string name) =>
            range.Contains(value) ? value : throw new PhenomException($"{name} {value} is outside {range.Min} to {range.Max}");

        private void RequireMode(OperationalMode mode)
        {
            if (OperationalMode != mode)
            {
                throw new PhenomException($"Not possible in {OperationalMode} mode");
            }
        }

        private async Task MoveAsync(OperationalMode moving, OperationalMode target, CancellationToken cancellationToken)
        {
            if (InstrumentMode != InstrumentMode.Operational)
            {
                throw new PhenomException($"The Phenom is in {InstrumentMode} mode");
            }
            cancellationToken.ThrowIfCancellationRequested();
            OperationalMode = moving;
            await Task.Delay(Step + Step);
            OperationalMode = target;
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>The size of the smallest detail seen: the pixel, or the blur when out of focus.</summary>
        private double Detail(double pixel)
        {
            var blur = Math.Abs(WD - Sample.FocusWd(StageX, StageY)) * Aperture;
            return Math.Sqrt(blur * blur + pixel * pixel);
        }

        private double Signal(double x, double y, double step, double detail)
        {
            double Dx() => Sample.Material(x + step, y, detail) - Sample.Material(x - step, y, detail);
            double Dy() => Sample.Material(x, y + step, detail) - Sample.Material(x, y - step, detail);
            switch (Detector)
            {
                case DetectorType.TopoA:
                    return 0.5 + 4 * Dx();
                case DetectorType.TopoB:
                    return 0.5 + 4 * Dy();
                case DetectorType.Sed:
                    return 0.3 + 4 * (Math.Abs(Dx()) + Math.Abs(Dy()));
                default:
                    return Sample.Material(x, y, detail);
            }
        }

        private Bitmap Render(int width, int height, int frames, double field, bool optical)
        {
            var pixel = field / width;
            var detail = optical ? pixel : Detail(pixel);
            var random = new Random(Interlocked.Increment(ref acquisitions));
            var noise = optical ? 0 : 0.2 / Math.Sqrt(frames);
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            var bytes = new byte[data.Stride * height];
            for (var j = 0; j < height; j++)
            {
                for (var i = 0; i < width; i++)
                {
                    var x = StageX + (i + 0.5 - width / 2.0) * pixel;
                    var y = StageY + (j + 0.5 - height / 2.0) * pixel;
                    var value = optical
                        ? Sample.Material(x, y, detail)
                        : Brightness + Contrast / 50 * (Signal(x, y, pixel, detail) - 0.5) + noise * (random.NextDouble() - 0.5);
                    var index = j * data.Stride + i * 3;
                    bytes[index] = bytes[index + 1] = bytes[index + 2] = (byte)Math.Round(255 * Math.Max(0, Math.Min(1, value)));
                }
            }
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }

    /// <summary>The synthetic sample: a material that never repeats, over a gently curved surface.</summary>
    internal static class Sample
    {
        private const int Octaves = 11;
        private const double Coarsest = 2e-3;

        /// <summary>The material's signal at a place, its details finer than <paramref name="detail" /> smoothed away.</summary>
        public static double Material(double x, double y, double detail)
        {
            var sum = 0.0;
            var scale = Coarsest;
            for (var octave = 0; octave < Octaves; octave++, scale /= 2)
            {
                sum += Math.Exp(-detail * detail / (scale * scale)) * (Noise(x / scale, y / scale, octave) - 0.5);
            }
            return 0.5 + sum / Math.Sqrt(Octaves);
        }

        /// <summary>The WD at which the surface at a place is in focus.</summary>
        public static double FocusWd(double x, double y) => 5e-3 + 1e-3 * (Noise(x / 4e-3, y / 4e-3, Octaves) - 0.5);

        private static double Noise(double x, double y, int octave)
        {
            var column = (long)Math.Floor(x);
            var row = (long)Math.Floor(y);
            var fx = Smooth(x - column);
            var fy = Smooth(y - row);
            var top = Lerp(Hash(column, row, octave), Hash(column + 1, row, octave), fx);
            var bottom = Lerp(Hash(column, row + 1, octave), Hash(column + 1, row + 1, octave), fx);
            return Lerp(top, bottom, fy);
        }

        private static double Smooth(double t) => t * t * (3 - 2 * t);

        private static double Lerp(double a, double b, double t) => a + (b - a) * t;

        private static double Hash(long x, long y, int octave)
        {
            unchecked
            {
                var h = (ulong)x * 0x9E3779B97F4A7C15UL ^ (ulong)y * 0xC2B2AE3D27D4EB4FUL ^ (ulong)octave * 0x165667B19E3779F9UL;
                h ^= h >> 33;
                h *= 0xFF51AFD7ED558CCDUL;
                h ^= h >> 33;
                h *= 0xC4CEB9FE1A85EC53UL;
                h ^= h >> 33;
                return (h >> 11) / (double)(1UL << 53);
            }
        }
    }
}
