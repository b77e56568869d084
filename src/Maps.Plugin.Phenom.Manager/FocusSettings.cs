using Maps.Plugins.ViewModels;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugin.Phenom.Manager
{
    public enum FocusStrategy
    {
        /// <summary>
        /// The tiles are acquired at the microscope's WD.
        /// </summary>
        Current,
        Fixed,
        Interpolated,
    }

    public interface IFocusInterpolationData
    {
        double? WorkingDistance1 { get; set; }
        double? WorkingDistance2 { get; set; }
        double? WorkingDistance3 { get; set; }
        Position? StageLocation1 { get; set; }
        Position? StageLocation2 { get; set; }
        Position? StageLocation3 { get; set; }
    }

    public interface IFocusSettings : System.ComponentModel.INotifyPropertyChanged
    {
        FocusStrategy CurrentFocusStrategy { get; set; }
        double? FixedWorkingDistance { get; set; }
        IFocusInterpolationData InterpolationData { get; }

        /// <summary>
        /// The WD the strategy gives at a stage position, or null when it leaves the WD as it is.
        /// </summary>
        double? GetWorkingDistance(Position position);
    }

    /// <summary>
    /// The focus settings of a tile set; a change inside raises PropertyChanged with the path of what changed.
    /// </summary>
    public class FocusSettings : ViewModelBase, IFocusSettings
    {
        public FocusSettings()
        {
            InterpolationData.PropertyChanged += (sender, e) =>
            {
                OnPropertyChanged($"{nameof(InterpolationData)}.{e.PropertyName}");
                OnPropertyChanged(nameof(InterpolationData));
            };
        }

        public FocusStrategy CurrentFocusStrategy
        {
            get => Get<FocusStrategy>();
            set => Set(value);
        }

        public double? FixedWorkingDistance
        {
            get => Get<double?>();
            set => Set(value);
        }

        public FocusInterpolationData InterpolationData { get; } = new FocusInterpolationData();

        IFocusInterpolationData IFocusSettings.InterpolationData => InterpolationData;

        public double? GetWorkingDistance(Position position)
        {
            switch (CurrentFocusStrategy)
            {
                case FocusStrategy.Fixed:
                    return FixedWorkingDistance;
                case FocusStrategy.Interpolated:
                    return InterpolationData.GetWorkingDistance(position);
                default:
                    return null;
            }
        }
    }

    public class FocusInterpolationData : ViewModelBase, IFocusInterpolationData
    {
        public double? WorkingDistance1 { get => Get<double?>(); set => Set(value); }
        public double? WorkingDistance2 { get => Get<double?>(); set => Set(value); }
        public double? WorkingDistance3 { get => Get<double?>(); set => Set(value); }
        public Position? StageLocation1 { get => Get<Position?>(); set => Set(value); }
        public Position? StageLocation2 { get => Get<Position?>(); set => Set(value); }
        public Position? StageLocation3 { get => Get<Position?>(); set => Set(value); }

        /// <summary>
        /// The WD on the plane through the three focus points, or null while a point is missing or they lie on a line.
        /// </summary>
        public double? GetWorkingDistance(Position position)
        {
            if (WorkingDistance1 == null || WorkingDistance2 == null || WorkingDistance3 == null ||
                StageLocation1 == null || StageLocation2 == null || StageLocation3 == null)
            {
                return null;
            }

            double x1 = StageLocation1.Value.X.Meters, y1 = StageLocation1.Value.Y.Meters, z1 = WorkingDistance1.Value;
            double x2 = StageLocation2.Value.X.Meters - x1, y2 = StageLocation2.Value.Y.Meters - y1, z2 = WorkingDistance2.Value - z1;
            double x3 = StageLocation3.Value.X.Meters - x1, y3 = StageLocation3.Value.Y.Meters - y1, z3 = WorkingDistance3.Value - z1;
            var determinant = x2 * y3 - x3 * y2;
            if (determinant == 0)
            {
                return null;
            }

            // z = z1 + a (x - x1) + b (y - y1) through the three points
            var a = (z2 * y3 - z3 * y2) / determinant;
            var b = (x2 * z3 - x3 * z2) / determinant;
            return z1 + a * (position.X.Meters - x1) + b * (position.Y.Meters - y1);
        }
    }
}
