/*
 * Recomputes the EDS results of every tile of one layer from the spectra already on disk. It uses
 * the elements held by the layer's cached parameters when the job executes. Tiles without a stored
 * spectrum are passed over, because Reprocess returns false for them.
 */
using System;
using System.Linq;
using System.Threading;
using Maps.Common.Services;
using Maps.Plugin.Phenom.Manager.Eds;
using Maps.Plugin.Phenom.Manager.Jobs.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;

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
            // The elements are read when the job runs, not when it is queued, so elements changed
            // in between are the ones used.
            var elements = MapsServices.GetService<ITileLayerDataCache<PhenomAcquisitionParameters>>().GetParameters(tileLayer).EdsElements;
            var storage = new PhenomEdsDataStorageService(MapsServices.GetService<IConfigurationProvider>());
            foreach (var tile in tileLayer.Tiles.Cast<ITile>())
            {
                // Cancellation is checked between tiles, and results already rewritten stay
                // rewritten.
                cancellationToken.ThrowIfCancellationRequested();
                storage.Reprocess(tile, tileLayer, elements);
            }
        }
    }
}
