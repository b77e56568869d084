/*
 * Tests for the viewer context menu, run on the fixture's instrument and tile layers. "Snapshot
 * here" reads a "x;y" position in metres, and any other form is reported in the output without
 * adding a layer. The preview commands store preview images on the queued tiles of the selected
 * layer: its corners, its edges, or the selected tiles. Tiles that are already acquired keep their
 * images. The last test checks that the Phenom data folder entry follows whether the folder exists
 * for the tile under the cursor.
 */
using System.IO;
using System.Linq;
using Maps.Plugin.Phenom.Manager.Eds;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class ViewerContextMenuTests
    {
        [Fact]
        public void SnapshotHereAcquiresAtTheGivenPlaceAndRefusesAParamWithoutTwoNumbers()
        {
            using (var fixture = new PluginFixture())
            {
                var menu = fixture.Plugin.ViewerContextMenu;
                Assert.True(menu.SnapshotHereCommand.CanExecute(null));
                // The parameter is two numbers in metres separated by a semicolon, compared below
                // to nine decimal places.
                menu.SnapshotHereCommand.Execute("0.001;-0.002");

                var layer = Assert.IsType<ImageLayer>(Assert.Single(fixture.Project.Layers));
                Assert.Equal(1e-3, layer.Position.X.Meters, 9);
                Assert.Equal(-2e-3, layer.Position.Y.Meters, 9);

                // A single number is refused: the error is written to the output and no second
                // layer appears.
                menu.SnapshotHereCommand.Execute("0.001");
                Assert.Contains("[Error grabbing] Cannot grab snapshot", fixture.Output.ToString());
                Assert.Single(fixture.Project.Layers);
            }
        }

        [Fact]
        public void PreviewsAcquireTheQueuedTilesAmongCornersEdgesAndTheSelection()
        {
            using (var fixture = new PluginFixture())
            {
                var menu = fixture.Plugin.ViewerContextMenu;
                var layer = fixture.AddTileLayer();
                Assert.False(menu.PreviewsVisible);
                // The preview entries show only while a tile layer is the current selection.
                fixture.Host.Selection.CurrentLayer = layer;
                Assert.True(menu.PreviewsVisible);
                // An acquired tile is no longer queued, so the previews must skip it and keep its
                // image.
                PluginFixture.MarkAcquired(layer.Tiles[2, 2]);
                var acquired = layer.Tiles[2, 2].ImagePath;

                menu.PreviewCornersCommand.Execute(null);
                // Entries read "column row". Of the four corners of the 3 × 3 grid, (2, 2) is
                // already acquired, which leaves three.
                Assert.Equal(new[] { "0 0", "0 2", "2 0" }, Previewed(layer));
                Assert.Equal(acquired, layer.Tiles[2, 2].ImagePath);

                menu.PreviewEdgesCommand.Execute(null);
                // The 3 × 3 border holds 8 tiles, and without the acquired one that makes 7.
                Assert.Equal(7, Previewed(layer).Length);

                Assert.False(menu.PreviewTilesCommand.CanExecute(null));
                // Only (1, 1) of these two is still queued, so one preview is added, making 8.
                fixture.Host.Selection.SelectedTiles = new[] { layer.Tiles[1, 1], layer.Tiles[2, 2] };
                menu.PreviewTilesCommand.Execute(null);
                Assert.Equal(8, Previewed(layer).Length);
            }
        }

        [Fact]
        public void PhenomDataDirectoryFollowsTheTileUnderTheCursor()
        {
            using (var fixture = new PluginFixture())
            {
                var menu = fixture.Plugin.ViewerContextMenu;
                var layer = fixture.AddTileLayer();
                fixture.Host.Selection.CurrentLayer = layer;
                Assert.False(menu.IsPhenomDirectoryAvailable);

                var storage = new PhenomEdsDataStorageService(fixture.Host.Services.GetService<IConfigurationProvider>());
                // Creates the EDS data folder for tile (0, 1) only, so the other tile has none.
                Directory.CreateDirectory(storage.GetEdsProjectDataFolder(layer.Tiles[0, 1], layer));
                fixture.Host.Selection.CurrentTiles = new[] { layer.Tiles[0, 1] };
                Assert.True(menu.IsPhenomDirectoryAvailable);
                fixture.Host.Selection.CurrentTiles = new[] { layer.Tiles[1, 0] };
                Assert.False(menu.IsPhenomDirectoryAvailable);
            }
        }

        /// <summary>
        /// Lists tiles whose image is a preview file as "column row". Tiles with no image path
        /// count as not previewed.
        /// </summary>
        private static string[] Previewed(TileLayer layer) =>
            layer.Tiles.Cast<ITile>().Where(tile => tile.ImagePath?.EndsWith("preview.png") == true).Select(tile => $"{tile.Column} {tile.Row}").ToArray();
    }
}
