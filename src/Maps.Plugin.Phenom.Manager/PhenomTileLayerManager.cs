/*
 * Answers the host's questions about the plug-in's tile layers: which layers it owns, what limits
 * a layer or template has, and how long one tile takes to acquire. Ownership is decided by the
 * plug-in GUID the layer carries. The limits are built from the microscope manager's field width
 * range at the moment of the call, so offline they are unbounded. The tile time combines the
 * parameters in the shared data cache with the connected Phenom's scan time, and it is null when
 * there is no connection.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Maps.Common.Types;
using Maps.Plugin.Phenom.Manager.Interfaces;
using Maps.Plugin.Phenom.Manager.Jobs;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers.DataCache;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugin.Phenom.Manager
{
    /// <summary>
    /// Serves the plug-in's tile layers: their limits and acquisition times.
    /// </summary>
    public class PhenomTileLayerManager : IPhenomTileLayerManager
    {
        /// <summary>
        /// Beyond this part of the widest field, the scan distortion shows at the tile edges.
        /// </summary>
        private const double SafeFieldWidthPart = 0.5;

        private readonly PhenomMicroscopeManager microscopeManager;
        private readonly ITileLayerDataCache<PhenomAcquisitionParameters> tileLayerDataCache;

        public PhenomTileLayerManager(PhenomMicroscopeManager microscopeManager, ITileLayerDataCache<PhenomAcquisitionParameters> tileLayerDataCache)
        {
            this.microscopeManager = microscopeManager;
            this.tileLayerDataCache = tileLayerDataCache;
        }

        public bool CanServe(ITileLayer tileLayer)
        {
            // A null layer yields a null Guid?, which never equals the plug-in's GUID, so the
            // answer is false.
            return tileLayer?.PluginGuid == PluginGuidHolder.Guid;
        }

        /// <summary>
        /// The job that acquires the layer's queued tiles, for the host to run.
        /// </summary>
        public AcquisitionJob CreateAcquisitionJob(ITileLayer tileLayer)
        {
            return new AcquisitionJob(tileLayer, this);
        }

        public ITileLayerLimits GetLimits(ITileLayer tileLayer)
        {
            // Both overloads ignore their argument: the limits come from the microscope's current
            // field width range, not from the layer or template.
            return new PhenomTileLayerLimits(microscopeManager.FieldWidthLimits);
        }

        public ITileLayerLimits GetLimits(ITileSetTemplate tileSetTemplate)
        {
            return new PhenomTileLayerLimits(microscopeManager.FieldWidthLimits);
        }

        /// <summary>
        /// The frames of a tile at the layer's resolution, at the microscope's scan time; null offline.
        /// </summary>
        public Task<TimeSpan?> EstimateSingleTileAcquisitionTimeAsync(ITileLayer tileLayer)
        {
            var phenom = microscopeManager.Phenom;
            // No estimate is given offline or without a layer.
            if (phenom == null || tileLayer == null)
            {
                return Task.FromResult<TimeSpan?>(null);
            }

            var parameters = tileLayerDataCache.GetParameters(tileLayer);
            var frameTime = phenom.GetScanTime(new Size(parameters.Resolution.Width, parameters.Resolution.Height));
            // The frame time is multiplied in ticks by the frame count: a 2 s frame at 4 frames
            // gives 8 s.
            return Task.FromResult<TimeSpan?>(TimeSpan.FromTicks(frameTime.Ticks * parameters.FrameCount));
        }

        private class PhenomTileLayerLimits : IPhenomTileLayerLimits
        {
            public PhenomTileLayerLimits(Limits<double> fieldWidthLimits)
            {
                HfwLimits = fieldWidthLimits;
                // The safe range keeps the minimum and halves the maximum, so a 1 mm widest field
                // gives 0.5 mm; offline the maximum stays infinite.
                SafeHwLimits = new Limits<double> { Min = fieldWidthLimits.Min, Max = fieldWidthLimits.Max * SafeFieldWidthPart };
            }

            /// <summary>
            /// The grid is bounded at 100 by 100, which matches the 10,000-tile maximum.
            /// </summary>
            public uint TilesMax => 10000;
            public uint ColumnsMin => 1;
            public uint ColumnsMax => 100;
            public uint RowsMin => 1;
            public uint RowsMax => 100;
            public Length TileHfwMin => Length.FromMeters(HfwLimits.Min);
            public Length TileHfwMax => Length.FromMeters(HfwLimits.Max);
            public Limits<double> HfwLimits { get; }
            public Limits<double> SafeHwLimits { get; }
        }
    }
}
