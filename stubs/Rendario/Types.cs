// Stand-in for the Perseus base types of the Rendario framework that MAPS is built on.
using System;

namespace Rendario.Applications.Perseus.Base.Types
{
    public struct Length
    {
        private Length(double meters) => Meters = meters;

        public double Meters { get; }

        public static Length FromMeters(double meters) => new Length(meters);

        public override string ToString() => $"{Meters * 1e6:0.###} µm";
    }

    public struct Position
    {
        public Position(Length x, Length y)
        {
            X = x;
            Y = y;
        }

        public Length X { get; }
        public Length Y { get; }
    }

    public struct ScanResolution : IEquatable<ScanResolution>
    {
        public static readonly ScanResolution Empty = new ScanResolution(0, 0);

        public ScanResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public bool Equals(ScanResolution other) => Width == other.Width && Height == other.Height;
        public override bool Equals(object obj) => obj is ScanResolution other && Equals(other);
        public override int GetHashCode() => Width * 397 ^ Height;
        public static bool operator ==(ScanResolution a, ScanResolution b) => a.Equals(b);
        public static bool operator !=(ScanResolution a, ScanResolution b) => !a.Equals(b);
        public override string ToString() => $"{Width} x {Height}";
    }
}

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    /// <summary>Content of a dialog that asks the host to close the dialog.</summary>
    public interface IClosing
    {
        event EventHandler Closing;

        void SetClosed();
    }
}
