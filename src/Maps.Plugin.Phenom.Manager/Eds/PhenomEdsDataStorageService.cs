using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using PhenomWorld.Net;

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
    /// Keeps the EDS data of each tile in a folder of its own, inside its layer's data folder: the spectrum, and
    /// the results computed from it for the layer's elements.
    /// </summary>
    public class PhenomEdsDataStorageService : IPhenomEdsDataStorageService
    {
        public const string SpectrumFile = "spectrum.txt";
        public const string ResultsFile = "results.txt";

        private readonly IConfigurationProvider configurationProvider;

        public PhenomEdsDataStorageService(IConfigurationProvider configurationProvider)
        {
            this.configurationProvider = configurationProvider;
        }

        public string GetEdsProjectDataFolder(ITile tile, ITileLayer tileLayer)
        {
            return Path.Combine(configurationProvider.GetTileLayerDataFolder(tileLayer), "EDS", $"tile {tile.Column} {tile.Row}");
        }

        public void StoreSpectrum(ITile tile, ITileLayer tileLayer, EdsSpectrum spectrum, IEnumerable<string> elements)
        {
            var folder = GetEdsProjectDataFolder(tile, tileLayer);
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, SpectrumFile), spectrum.Counts.Select(count => count.ToString("R", CultureInfo.InvariantCulture)));
            StoreResults(folder, spectrum, elements);
        }

        /// <summary>
        /// Recomputes the results of the tile's stored spectrum for the elements; false when the tile has none.
        /// </summary>
        public bool Reprocess(ITile tile, ITileLayer tileLayer, IEnumerable<string> elements)
        {
            var folder = GetEdsProjectDataFolder(tile, tileLayer);
            var spectrumPath = Path.Combine(folder, SpectrumFile);
            if (!File.Exists(spectrumPath))
            {
                return false;
            }

            var counts = File.ReadAllLines(spectrumPath).Select(line => double.Parse(line, CultureInfo.InvariantCulture)).ToList();
            StoreResults(folder, new EdsSpectrum(counts), elements);
            return true;
        }

        private static void StoreResults(string folder, EdsSpectrum spectrum, IEnumerable<string> elements)
        {
            File.WriteAllLines(Path.Combine(folder, ResultsFile),
                spectrum.Quantify(elements).Select(result => $"{result.Key}={result.Value.ToString("R", CultureInfo.InvariantCulture)}"));
        }
    }
}
