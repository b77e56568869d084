/*
 * Runs a tile layer's full acquisition. The microscope is set up once. Then each queued tile,
 * taken in the layer's acquisition order, is moved to, focused, imaged and stored, followed by an
 * EDS spectrum when the layer enables EDS. Before each tile the host's time estimation service is
 * told how long is left, and at the end it is set to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Maps.Common.Services;
using Maps.Plugin.Phenom.Manager.Eds;
using Maps.Plugin.Phenom.Manager.Interfaces;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.JobControl;

namespace Maps.Plugin.Phenom.Manager.Jobs
{
    /// <summary>
    /// Acquires the queued tiles of a tile layer in the layer's acquisition order, with their EDS data when the
    /// layer asks for it, and reports the time it still needs.
    /// </summary>
    public class AcquisitionJob : PreviewTilesJob
    {
        private readonly IPhenomTileLayerManager tileLayerManager;

        /// <summary>
        /// Only tiles flagged Queued when the job is built are acquired, because the base class
        /// copies the filtered list.
        /// </summary>
        public AcquisitionJob(ITileLayer tileLayer, IPhenomTileLayerManager tileLayerManager)
            : base(tileLayer, tileLayer.Tiles.Cast<ITile>().Where(tile => tile.Queued))
        {
            this.tileLayerManager = tileLayerManager;
        }

        public override void Execute(CancellationToken cancellationToken)
        {
            var parameters = SetUpMicroscope(cancellationToken);
            var tiles = InAcquisitionOrder();
            // This blocks on the async estimate. With no estimate the per-tile time is zero, so
            // every remaining time reported is zero.
            var tileTime = tileLayerManager.EstimateSingleTileAcquisitionTimeAsync(TileLayer).Result ?? TimeSpan.Zero;
            var timeEstimation = MapsServices.GetService<IJobControlTimeEstimationContainerService>();
            var storage = new PhenomEdsDataStorageService(MapsServices.GetService<IConfigurationProvider>());
            for (var index = 0; index < tiles.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The remaining time includes the current tile; with 10 tiles at 2 s each, the
                // first report is 20 s and the last is 2 s.
                timeEstimation.SetJobRemainingTime(Guid, TimeSpan.FromTicks(tileTime.Ticks * (tiles.Count - index)));
                var tile = tiles[index];
                // index == 0 marks the first tile in acquisition order, which is what FirstTile
                // auto-functions key on.
                using (var image = AcquireTile(tile, parameters, index == 0))
                {
                    tile.SetImage(image, true);
                }

                if (parameters.EdsEnabled)
                {
                    // Each side is truncated to an int before multiplying; 960 × 600 at 0.5 gives
                    // 480 × 300 = 144000 pixels.
                    var pixels = (int)(parameters.Resolution.Width * parameters.EdsRelativeResolution) *
                                 (int)(parameters.Resolution.Height * parameters.EdsRelativeResolution);
                    storage.StoreSpectrum(tile, TileLayer, MicroscopeManager.Phenom.EdsAcquireSpectrum(parameters.EdsDwellTime, pixels), parameters.EdsElements);
                }
            }
            timeEstimation.SetJobRemainingTime(Guid, TimeSpan.Zero);
        }

        private IReadOnlyList<ITile> InAcquisitionOrder()
        {
            switch (TileLayer.TileAcquisitionOrder)
            {
                case TileAcquisitionOrder.ColumnByColumn:
                    return Tiles.OrderBy(tile => tile.Column).ThenBy(tile => tile.Row).ToList();
                case TileAcquisitionOrder.Serpentine:
                    // Even rows are sorted by ascending column and odd rows by descending column,
                    // because negating the column reverses the ThenBy. Rows 0 and 1 of a 3-column
                    // layer give columns 0,1,2 then 2,1,0.
                    return Tiles.OrderBy(tile => tile.Row).ThenBy(tile => tile.Row % 2 == 0 ? tile.Column : -tile.Column).ToList();
                default:
                    // Any other order value falls back to row by row, with columns ascending.
                    return Tiles.OrderBy(tile => tile.Row).ThenBy(tile => tile.Column).ToList();
            }
        }
    }
}
