// Stand-in for the MAPS plug-in SDK's model: layers, tiles, templates, tile lists, projects and viewer objects.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.DataTypes
{
    [Flags]
    public enum LayerPermission
    {
        None = 0,
        ChangeSettings = 1,
        ChangeScanRotation = 2,
        All = ChangeSettings | ChangeScanRotation,
    }

    public enum TileAcquisitionOrder
    {
        RowByRow,
        ColumnByColumn,
        Serpentine,
    }
}

namespace Maps.Plugins.Interfaces
{
    public interface IServiceLocator
    {
        T GetService<T>();
    }

    public interface IMicroscopeManager
    {
        bool IsConnected { get; }
    }

    public interface ILayer : INotifyPropertyChanged
    {
        Guid Guid { get; }
        LayerPermission Permissions { get; }
    }

    public interface IImageLayer : ILayer
    {
        string ImagePath { get; }
        Position Position { get; }
        Length FieldWidth { get; }
    }

    public interface ITile
    {
        int Column { get; }
        int Row { get; }
        Position Position { get; }
        bool Queued { get; }
        bool Acquired { get; }
        string ImagePath { get; }

        /// <summary>Stores the tile's image; an acquired image dequeues the tile, a preview does not.</summary>
        void SetImage(Bitmap image, bool acquired);
    }

    public interface ITileLayer : ILayer
    {
        Guid PluginGuid { get; }
        uint Columns { get; }
        uint Rows { get; }
        ITile[,] Tiles { get; }
        double Overlap { get; }
        Length TileHfw { get; }
        ScanResolution ScanResolution { get; }
        TileAcquisitionOrder TileAcquisitionOrder { get; set; }
        object PixelFormat { get; set; }
        bool HasAcquiredTiles { get; }
        bool AllTilesAreAcquired { get; }

        event EventHandler AllTilesAreAcquiredChanged;
        event EventHandler<string> DataSizeParameterChanged;

        void SetScanResolution(int width, int height);
    }

    public interface ITileLayerLimits
    {
        uint TilesMax { get; }
        uint ColumnsMin { get; }
        uint ColumnsMax { get; }
        uint RowsMin { get; }
        uint RowsMax { get; }
        Length TileHfwMin { get; }
        Length TileHfwMax { get; }
    }

    public interface ITileSetTemplate
    {
        ITileLayer TileLayer { get; }
        object PluginParametersObject { get; }
        bool IsFactory { get; }
    }

    public interface ISelectedTileList : INotifyPropertyChanged
    {
        Guid Guid { get; }
        string Name { get; set; }
        IList<ITile> Tiles { get; }
    }

    public interface IProject
    {
        string Folder { get; }
        IReadOnlyList<ILayer> Layers { get; }

        IImageLayer AddImageLayer(string name, Bitmap image, Position position, Length fieldWidth);
    }

    public interface IViewerObject
    {
        Position Position { get; set; }
        bool Visible { get; set; }
        bool StickWithParent { get; set; }
    }

    public interface IEllipseViewerObject : IViewerObject
    {
        Pen Pen { get; set; }
        double ScreenWidth { get; set; }
        double ScreenHeight { get; set; }
    }

    public interface ILabelViewerObject : IViewerObject
    {
        Point ScreenDisplacement { get; set; }
        Font Font { get; set; }
        Brush Brush { get; set; }
        string Text { get; set; }
    }
}
