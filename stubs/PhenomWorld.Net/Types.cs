// Stand-in for the Phenom instrument API (PhenomWorld.Net): its modes, states and value types.
using System;

namespace PhenomWorld.Net
{
    public enum InstrumentMode
    {
        None,
        Standby,
        Operational,
        Error,
        Service,
        TurningOff,
    }

    /// <summary>SEM imaging is one state under three names.</summary>
    public enum OperationalMode
    {
        Unknown,
        SEM,
        ElectronSnapshot = SEM,
        DEStage = SEM,
        Acquisition,
        NavCam,
        MovingToNavCam,
        MoveToNavCam = MovingToNavCam,
        MovingToSem,
        MoveToSem = MovingToSem,
        Unloading,
        Unloaded,
    }

    public enum DetectorType
    {
        BsdFull,
        TopoA,
        TopoB,
        Sed,
    }

    public enum VacuumLevel
    {
        High,
        Medium,
        Low,
    }

    public struct Range
    {
        public Range(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }
        public double Max { get; }

        public bool Contains(double value) => value >= Min && value <= Max;
    }

    /// <summary>Who holds the instrument: another program may take it for itself.</summary>
    public class ExclusiveAccessStatus
    {
        public ExclusiveAccessStatus(string owner) => Owner = owner;

        public string Owner { get; }
        public bool IsTaken => Owner != null;
    }

    public struct ProgressInfo
    {
        public ProgressInfo(double percentage, double timeRemaining)
        {
            Percentage = percentage;
            TimeRemaining = timeRemaining;
        }

        public double Percentage { get; }

        /// <summary>Seconds.</summary>
        public double TimeRemaining { get; }
    }

    public struct VacuumChargeReductionState
    {
        public VacuumChargeReductionState(ProgressInfo progress, double pressureEstimate)
        {
            Progress = progress;
            PressureEstimate = pressureEstimate;
        }

        public ProgressInfo Progress { get; }

        /// <summary>Pascal.</summary>
        public double PressureEstimate { get; }
    }

    public class VersionInfo
    {
        public VersionInfo(string softwareVersion, string instrumentType)
        {
            SoftwareVersion = softwareVersion;
            InstrumentType = instrumentType;
        }

        public string SoftwareVersion { get; }
        public string InstrumentType { get; }
    }

    /// <summary>An instrument found on the network.</summary>
    public class PhenomId
    {
        public PhenomId(string instrumentId, string address)
        {
            InstrumentID = instrumentId;
            Address = address;
        }

        public string InstrumentID { get; }
        public string Address { get; }
    }

    /// <summary>The instrument refused a request.</summary>
    public class PhenomException : Exception
    {
        public PhenomException(string message) : base(message)
        {
        }
    }
}
