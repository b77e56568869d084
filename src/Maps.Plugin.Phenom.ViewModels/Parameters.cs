/*
 * Holds the fixed choices offered for Phenom acquisition settings. Parameter<T> pairs a value with
 * a display label, and ParameterPresets groups lists of these for detector mode, spot size,
 * averaging and vacuum, plus plain high-voltage values. The scan resolution list is built once in
 * the constructor: it is copied from the microscope manager when the manager offers one, and
 * otherwise taken from a built-in set.
 */
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugin.Phenom.Manager;
using System;
using System.Collections.Generic;

namespace Maps.Plugin.Phenom.ViewModels
{
    /// <summary>
    /// Equality looks only at Value, so two parameters with the same value but different labels
    /// compare equal. Name is used only as the label returned by ToString.
    /// </summary>
    public class Parameter<T> : IEquatable<Parameter<T>>
    {
        public T Value { get; }

        public string Name { get; }

        public Parameter(T value, string name)
        {
            Value = value;
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }

        #region Equals
        /// <summary>
        /// Null is never equal, and the same instance is equal without comparing values. Otherwise
        /// the values are compared with T's default comparer, so (4, "Medium") equals (4, "Avg 4").
        /// </summary>
        public bool Equals(Parameter<T> other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return EqualityComparer<T>.Default.Equals(Value, other.Value);
        }

        /// <summary>
        /// Nulls are handled first so Equals is never called on a null instance: two nulls are
        /// equal, and one null is not.
        /// </summary>
        public static bool operator ==(Parameter<T> a, Parameter<T> b)
        {
            if (a is null || b is null)
            {
                return a is null && b is null;
            }

            return a.Equals(b);
        }

        public static bool operator !=(Parameter<T> a, Parameter<T> b)
        {
            return !(a == b);
        }

        #endregion //Equals
    }

    public class ParameterPresets
    {
        private readonly PhenomMicroscopeManager microscopeManager;

        public List<double> HighVoltagePresets { get; } = new List<double>
        {
            5000,
            10000,
            15000,
            20000,
        };

        public List<Parameter<DetectorMode>> AvailableDetectorModes { get; } = new List<Parameter<DetectorMode>>()
        {
            new Parameter<DetectorMode>(DetectorMode.BsdFull, "BSD Full"),
            new Parameter<DetectorMode>(DetectorMode.TopoA, "Topo A"),
            new Parameter<DetectorMode>(DetectorMode.TopoB, "Topo B"),
            new Parameter<DetectorMode>(DetectorMode.SE, "SED"),
        };

        public List<Parameter<double>> BeamSpotSizePresets { get; } = new List<Parameter<double>>
        {
            new Parameter<double>(2.1, "Low"),
            new Parameter<double>(3.3, "Image"),
            new Parameter<double>(4.3, "Point"),
            new Parameter<double>(5.1, "Map"),
        };

        public List<Parameter<int>> AveragingPresets { get; } = new List<Parameter<int>>
        {
            new Parameter<int>(1, "Live"),
            new Parameter<int>(4, "Medium"),
            new Parameter<int>(16, "High"),
            new Parameter<int>(32, "Best"),
        };

        public List<Parameter<Vacuum>> VacuumPresets { get; } = new List<Parameter<Vacuum>>
        {
            new Parameter<Vacuum>(Vacuum.High, "High"),
            new Parameter<Vacuum>(Vacuum.Medium, "Medium (10pa)"),
            new Parameter<Vacuum>(Vacuum.Low, "Low (60Pa)"),
        };

        /// <summary>
        /// Field initializers have already run when the body starts, so only the resolutions depend
        /// on the manager. A null manager is allowed and yields the built-in list.
        /// </summary>
        public ParameterPresets(PhenomMicroscopeManager microscopeManager)
        {
            this.microscopeManager = microscopeManager;
            AvailableResolutions = ConstructResolutions();
        }

        public List<ScanResolution> AvailableResolutions { get; }

        /// <summary>
        /// The manager's collection is copied, so later changes to it do not show in
        /// AvailableResolutions, which stays fixed for this object's lifetime.
        /// </summary>
        private List<ScanResolution> ConstructResolutions()
        {
            if (microscopeManager?.AvailableResolutions != null)
            {
                return new List<ScanResolution>(microscopeManager.AvailableResolutions);
            }
            // This fallback is used when there is no manager or it reports no resolutions. It
            // holds four 16:10 sizes, each doubling both sides of the previous one, then five
            // square sizes.
            return new List<ScanResolution>
            {
                // 16:10
                new ScanResolution(960, 600),
                new ScanResolution(1920, 1200),
                new ScanResolution(3840, 2400),
                new ScanResolution(7680, 4800),
                // square
                new ScanResolution(456, 456),
                new ScanResolution(512, 512),
                new ScanResolution(684, 684),
                new ScanResolution(1024, 1024),
                new ScanResolution(2048, 2048),
            };
        }
    }
}
