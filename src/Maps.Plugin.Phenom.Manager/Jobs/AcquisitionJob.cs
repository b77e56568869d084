using System;
using System.Linq;
using System.Threading;
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.Phenom.Manager.Jobs
{
    /// <summary>
    /// Acquires the queued tiles of a tile layer.
    /// </summary>
    public class AcquisitionJob : PreviewTilesJob
    {
        public AcquisitionJob(ITileLayer tileLayer) : base(tileLayer, tileLayer.Tiles.Cast<ITile>().Where(tile => tile.Queued))
        {
        }

        public override void Execute(CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
    }
}
