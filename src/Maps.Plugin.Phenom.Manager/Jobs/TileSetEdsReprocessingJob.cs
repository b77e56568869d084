using System;
using System.Threading;
using Maps.Plugin.Phenom.Manager.Jobs.Interfaces;
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.Phenom.Manager.Jobs
{
    /// <summary>
    /// Recomputes the stored EDS results of a tile layer's tiles for the layer's EDS elements.
    /// </summary>
    public class TileSetEdsReprocessingJob : IPhenomTileSetEdsReprocessingJob
    {
        private readonly ITileLayer tileLayer;

        public TileSetEdsReprocessingJob(ITileLayer tileLayer)
        {
            this.tileLayer = tileLayer;
        }

        public Guid Guid { get; } = Guid.NewGuid();

        public bool Contains(Guid layerGuid)
        {
            return tileLayer.Guid == layerGuid;
        }

        public void Execute(CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
    }
}
