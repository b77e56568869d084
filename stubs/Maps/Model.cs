// Stand-in for the MAPS project model: a project is a folder on disk holding its layers; images are PNG files.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Maps.Common.Services;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Services.Layers
{
    public class Project : IProject
    {
        private readonly List<ILayer> layers = new List<ILayer>();

        public Project(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
        }

        public string Folder { get; }

        public IReadOnlyList<ILayer> Layers => layers;

        public IImageLayer AddImageLayer(string name, Bitmap image, Position position, Length fieldWidth)
        {
            var layer = new ImageLayer(name, Path.Combine(Folder, $"{name} {layers.Count + 1}.png"), position, fieldWidth);
            image.Save(layer.ImagePath, ImageFormat.Png);
            layers.Add(layer);
            return layer;
        }

        public T AddLayer<T>(T layer) where T : ILayer
        {
            layers.Add(layer);
            return layer;
        }
    }

    public abstract class Layer : ILayer
    {
        protected Layer(string name) => Name = name;

        public Guid Guid { get; } = Guid.NewGuid();
        public string Name { get; }
        public LayerPermission Permissions { get; set; } = LayerPermission.All;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public override string ToString() => Name;
    }

    public class ImageLayer : Layer, IImageLayer
    {
        public ImageLayer(string name, string imagePath, Position position, Length fieldWidth) : base(name)
        {
            ImagePath = imagePath;
            Position = position;
            FieldWidth = fieldWidth;
        }

        public string ImagePath { get; }
        public Position Position { get; }
        public Length FieldWidth { get; }
    }

    public class TileLayer : Layer, ITileLayer
    {
        private readonly Position center;
        private Length tileHfw;
        private TileAcquisitionOrder tileAcquisitionOrder;

        public TileLayer(string name, Guid pluginGuid, Position center, uint columns, uint rows, Length tileHfw, double overlap,
            ScanResolution resolution) : base(name)
        {
            this.center = center;
            this.tileHfw = tileHfw;
            PluginGuid = pluginGuid;
            Columns = columns;
            Rows = rows;
            Overlap = overlap;
            ScanResolution = resolution;
            Tiles = new ITile[columns, rows];
            for (var column = 0; column < columns; column++)
            {
                for (var row = 0; row < rows; row++)
                {
                    Tiles[column, row] = new Tile(this, column, row);
                }
            }
        }

        public Guid PluginGuid { get; }
        public uint Columns { get; }
        public uint Rows { get; }
        public ITile[,] Tiles { get; }
        public double Overlap { get; }
        public ScanResolution ScanResolution { get; private set; }
        public object PixelFormat { get; set; }
        public bool HasAcquiredTiles => Tiles.Cast<ITile>().Any(tile => tile.Acquired);
        public bool AllTilesAreAcquired => Tiles.Cast<ITile>().All(tile => tile.Acquired);

        public Length TileHfw
        {
            get => tileHfw;
            set
            {
                tileHfw = value;
                OnPropertyChanged(nameof(TileHfw));
            }
        }

        public TileAcquisitionOrder TileAcquisitionOrder
        {
            get => tileAcquisitionOrder;
            set
            {
                tileAcquisitionOrder = value;
                OnPropertyChanged(nameof(TileAcquisitionOrder));
            }
        }

        public event EventHandler AllTilesAreAcquiredChanged;
        public event EventHandler<string> DataSizeParameterChanged;

        public void SetScanResolution(int width, int height)
        {
            ScanResolution = new ScanResolution(width, height);
            DataSizeParameterChanged?.Invoke(this, nameof(ScanResolution));
        }

        /// <summary>Tiles step by the tile width less the overlap, rows downwards from the top left.</summary>
        internal Position TilePosition(int column, int row)
        {
            var step = TileHfw.Meters * (1 - Overlap);
            var height = ScanResolution.Width > 0 ? (double)ScanResolution.Height / ScanResolution.Width : 1;
            return new Position(Length.FromMeters(center.X.Meters + (column - (Columns - 1) / 2.0) * step),
                Length.FromMeters(center.Y.Meters + (row - (Rows - 1) / 2.0) * step * height));
        }

        internal void OnTileAcquired(bool allWereAcquired)
        {
            OnPropertyChanged(nameof(HasAcquiredTiles));
            if (allWereAcquired != AllTilesAreAcquired)
            {
                OnPropertyChanged(nameof(AllTilesAreAcquired));
                AllTilesAreAcquiredChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class Tile : ITile
    {
        private readonly TileLayer layer;

        public Tile(TileLayer layer, int column, int row)
        {
            this.layer = layer;
            Column = column;
            Row = row;
        }

        public int Column { get; }
        public int Row { get; }
        public Position Position => layer.TilePosition(Column, Row);
        public bool Queued { get; set; } = true;
        public bool Acquired { get; private set; }
        public string ImagePath { get; private set; }

        public void SetImage(Bitmap image, bool acquired)
        {
            var folder = MapsServices.GetService<IConfigurationProvider>().GetTileLayerDataFolder(layer);
            Directory.CreateDirectory(folder);
            ImagePath = Path.Combine(folder, $"tile {Column} {Row}{(acquired ? "" : " preview")}.png");
            image.Save(ImagePath, ImageFormat.Png);
            if (acquired)
            {
                var allWereAcquired = layer.AllTilesAreAcquired;
                Acquired = true;
                Queued = false;
                layer.OnTileAcquired(allWereAcquired);
            }
        }

        public override string ToString() => $"tile {Column} {Row}";
    }

    public class TileSetTemplate : ITileSetTemplate
    {
        public TileSetTemplate(ITileLayer tileLayer, object pluginParametersObject, bool isFactory)
        {
            TileLayer = tileLayer;
            PluginParametersObject = pluginParametersObject;
            IsFactory = isFactory;
        }

        public ITileLayer TileLayer { get; }
        public object PluginParametersObject { get; }
        public bool IsFactory { get; }
    }
}

namespace Maps.Plugins.Services.Layers.DataCache
{
    public interface ILayerDataCache<T>
    {
        T GetParameters(ITileLayer tileLayer);
    }

    public interface ITileLayerDataCache<T> : ILayerDataCache<T>
    {
    }

    /// <summary>Keeps a plug-in's parameters of each tile layer; a layer gets new parameters when first asked.</summary>
    public class TileLayerDataCache<T> : ITileLayerDataCache<T> where T : new()
    {
        private readonly ConcurrentDictionary<Guid, T> parameters = new ConcurrentDictionary<Guid, T>();

        public T GetParameters(ITileLayer tileLayer) => parameters.GetOrAdd(tileLayer.Guid, _ => new T());
    }
}
