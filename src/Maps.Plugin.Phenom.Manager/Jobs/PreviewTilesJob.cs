/*
 * Base job for acquiring tiles of a tile layer. The constructor fixes the layer and a copy of the
 * tile list. Execute sets the microscope to the layer's cached parameters once, then acquires each
 * tile in list order. SetUpMicroscope and AcquireTile are shared with AcquisitionJob, which adds
 * ordering, time estimation and EDS.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugin.Phenom.Manager.Autofunctions;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers.DataCache;

namespace Maps.Plugin.Phenom.Manager.Jobs
{
    /// <summary>
    /// Acquires a preview image of some tiles of a tile layer, with the layer's parameters.
    /// </summary>
    public class PreviewTilesJob : IAcquisitionJob
    {
        /// <summary>
        /// This leaves TileLayer and Tiles null, and Contains then returns false for every Guid.
        /// </summary>
        public PreviewTilesJob()
        {
        }

        public PreviewTilesJob(ITileLayer tileLayer, IEnumerable<ITile> tiles)
        {
            TileLayer = tileLayer;
            // The list is copied, so the job works on the tiles as chosen when it was built.
            Tiles = tiles.ToList();
        }

        public Guid Guid { get; } = Guid.NewGuid();

        protected ITileLayer TileLayer { get; }

        protected IReadOnlyList<ITile> Tiles { get; }

        /// <summary>
        /// The manager is resolved from the service locator once per job, when the job is
        /// constructed, and is used for set-up and for every tile.
        /// </summary>
        protected PhenomMicroscopeManager MicroscopeManager { get; } = MapsServices.GetService<PhenomMicroscopeManager>();

        public bool Contains(Guid layerGuid)
        {
            return TileLayer?.Guid == layerGuid;
        }

        public virtual void Execute(CancellationToken cancellationToken)
        {
            var parameters = SetUpMicroscope(cancellationToken);
            foreach (var tile in Tiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Tiles are compared by reference to the list's first entry, so a tile listed
                // twice counts as first each time it appears.
                using (var image = AcquireTile(tile, parameters, tile == Tiles[0]))
                {
                    tile.SetImage(image, false);
                }
            }
        }

        /// <summary>
        /// Sets the microscope to all of the layer's parameters, the SED and the vacuum included, at the layer's tile HFW.
        /// </summary>
        protected PhenomAcquisitionParameters SetUpMicroscope(CancellationToken cancellationToken)
        {
            var parameters = MapsServices.GetService<ITileLayerDataCache<PhenomAcquisitionParameters>>().GetParameters(TileLayer);
            MicroscopeManager.ApplyAcquisitionParameters(TileLayer, parameters, null, cancellationToken);
            return parameters;
        }

        /// <summary>
        /// Moves to the tile, focuses as the layer's focus strategy tells, runs the auto-functions its modes ask for
        /// and acquires the tile's image.
        /// </summary>
        protected Bitmap AcquireTile(ITile tile, PhenomAcquisitionParameters parameters, bool isFirstTile)
        {
            var phenom = MicroscopeManager.Phenom;
            phenom.MoveTo(tile.Position.X.Meters, tile.Position.Y.Meters);
            // A null WD, as the Current strategy or an incomplete interpolation gives, leaves the
            // microscope's WD unchanged.
            var workingDistance = parameters.FocusSettings.GetWorkingDistance(tile.Position);
            if (workingDistance.HasValue)
            {
                phenom.WD = workingDistance.Value;
            }

            foreach (var settings in parameters.AutoFunctionsSettings)
            {
                // && binds tighter than ||, so each mode is tested with its own condition.
                // Auto-functions run in settings order, after the move and focus and before the
                // image.
                if (settings.Mode == AutoFunctionMode.EveryTile ||
                    settings.Mode == AutoFunctionMode.FirstTile && isFirstTile ||
                    settings.Mode == AutoFunctionMode.SelectedTiles && parameters.AutoFunctionSelectedTileLists
                        .Any(list => list.Guid == settings.SelectedTileListGuid && list.Tiles.Contains(tile)))
                {
                    // First throws InvalidOperationException when no available auto-function has
                    // the setting's DefinitionGuid.
                    MapsServices.GetService<AutoFunctionsManager>().AvailableAutoFunctions
                        .First(autoFunction => autoFunction.Guid == settings.DefinitionGuid).Run(MicroscopeManager);
                }
            }
            return phenom.SemAcquireImage();
        }
    }
}
