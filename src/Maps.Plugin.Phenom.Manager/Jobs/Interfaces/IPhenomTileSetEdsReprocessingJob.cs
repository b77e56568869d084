using System;
using Maps.Common.PerseusBase;

namespace Maps.Plugin.Phenom.Manager.Jobs.Interfaces
{
    /// <summary>
    /// Recomputes the stored EDS results of tile layers.
    /// </summary>
    public interface IPhenomTileSetEdsReprocessingJob : IJob
    {
        bool Contains(Guid layerGuid);
    }
}
