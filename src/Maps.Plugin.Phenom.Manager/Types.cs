using System;
using PhenomWorld.Net;

namespace Maps.Plugin.Phenom.Manager
{
    /// <summary>
    /// The detectors of a Phenom, in the order of PhenomWorld.Net's <see cref="DetectorType" />.
    /// </summary>
    public enum DetectorMode
    {
        BsdFull,
        TopoA,
        TopoB,
        SE,
    }

    /// <summary>
    /// The vacuum levels of a Phenom, in the order of PhenomWorld.Net's <see cref="VacuumLevel" />.
    /// </summary>
    public enum Vacuum
    {
        High,
        Medium,
        Low,
    }

    /// <summary>
    /// The phases of applying acquisition parameters to the microscope.
    /// </summary>
    public enum ApplyPhase
    {
        EnableSed,
        SetVacuum,
        SetAcquisitionParameters,
        SetScanrate,
        SetWd,
    }

    public static class DetectorModeExtensions
    {
        /// <summary>
        /// Whether the detector mode images with the secondary electron detector, which works in high vacuum only.
        /// </summary>
        public static bool RequiresSed(this DetectorMode detectorMode)
        {
            return detectorMode == DetectorMode.SE;
        }
    }

    public static class PluginGuidHolder
    {
        /// <summary>
        /// The plug-in's GUID, which its tile layers carry.
        /// </summary>
        public static readonly Guid Guid = new Guid("5c0e6f3e-2a57-4a0f-9d0c-6a7a1f3b9e21");
    }

    /// <summary>
    /// An error of the Phenom plug-in, with a message the user can read.
    /// </summary>
    public class MapsPhenomException : Exception
    {
        public MapsPhenomException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
