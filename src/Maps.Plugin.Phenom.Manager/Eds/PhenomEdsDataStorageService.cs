using System.IO;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugin.Phenom.Manager.Eds
{
    public interface IPhenomEdsDataStorageService
    {
        /// <summary>
        /// The folder of a tile's EDS data.
        /// </summary>
        string GetEdsProjectDataFolder(ITile tile, ITileLayer tileLayer);
    }

    /// <summary>
    /// Keeps the EDS data of each tile in a folder of its own, inside its layer's data folder.
    /// </summary>
    public class PhenomEdsDataStorageService : IPhenomEdsDataStorageService
    {
        private readonly IConfigurationProvider configurationProvider;

        public PhenomEdsDataStorageService(IConfigurationProvider configurationProvider)
        {
            this.configurationProvider = configurationProvider;
        }

        public string GetEdsProjectDataFolder(ITile tile, ITileLayer tileLayer)
        {
            return Path.Combine(configurationProvider.GetTileLayerDataFolder(tileLayer), "EDS", $"tile {tile.Column} {tile.Row}");
        }
    }
}
