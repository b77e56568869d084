/*
 * Checks the focus options of a tile set panel against the simulated instrument. The fixed
 * strategy takes the instrument's working distance. The interpolated strategy records three
 * working-distance points from the instrument's stage position and WD. Each recorded point shows
 * in the host viewer as a label and an ellipse, but only while the strategy is interpolated and
 * the panel is alive. The second test checks when focus may be edited: not offline, not while the
 * layer is locked, and not once its only tile is acquired.
 */
using System.Linq;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugins.Interfaces;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class FocusSettingsTests
    {
        [Fact]
        public void FocusPointsTakeTheInstrumentsWdAndPlaceAndShowAsMarkersWhileInterpolated()
        {
            using (var fixture = new PluginFixture())
            {
                var panel = fixture.Plugin.CreateTileSetPanel(fixture.AddTileLayer());
                var focus = panel.FocusOptionsViewModel;
                Assert.True(focus.CanEditFocus);

                focus.CurrentFocusStrategy = FocusStrategy.Fixed;
                Assert.Equal(fixture.Phenom.WD, focus.FixedWorkingDistance);

                focus.CurrentFocusStrategy = FocusStrategy.Interpolated;
                Assert.True(focus.InterpolatedFocusOptionsVisible);
                var commands = new[] { focus.SetFocus1Command, focus.SetFocus2Command, focus.SetFocus3Command };
                // Point n is taken at stage position (n mm, -2n mm) with a WD of 4+n mm. The three
                // points are therefore (0, 0) at 4 mm, (1, -2) at 5 mm and (2, -4) at 6 mm, and
                // each is stored by its own command.
                for (var point = 0; point < 3; point++)
                {
                    fixture.Phenom.MoveTo(point * 1e-3, -point * 2e-3);
                    fixture.Phenom.WD = (4 + point) * 1e-3;
                    commands[point].Execute(null);
                }
                Assert.Equal(new double?[] { 4e-3, 5e-3, 6e-3 }, new[] { focus.Focus1, focus.Focus2, focus.Focus3 });

                // The labels give the X positions and the ellipses give the Y positions checked
                // below, and the assertions expect both in the order the points were set.
                var labels = fixture.Host.Viewer.Objects.OfType<ILabelViewerObject>().ToList();
                Assert.Equal(new[] { "WD Point 1", "WD Point 2", "WD Point 3" }, labels.Select(label => label.Text));
                Assert.Equal(new[] { 0, 1e-3, 2e-3 }, labels.Select(label => label.Position.X.Meters));
                Assert.Equal(new[] { 0, -2e-3, -4e-3 }, fixture.Host.Viewer.Objects.OfType<IEllipseViewerObject>().Select(ellipse => ellipse.Position.Y.Meters));

                focus.CurrentFocusStrategy = FocusStrategy.Fixed;
                Assert.Empty(fixture.Host.Viewer.Objects);
                focus.CurrentFocusStrategy = FocusStrategy.Interpolated;
                // Switching back restores every marker: three points, each with a label and an
                // ellipse, make six viewer objects.
                Assert.Equal(6, fixture.Host.Viewer.Objects.Count);
                panel.Dispose();
                Assert.Empty(fixture.Host.Viewer.Objects);
            }
        }

        [Fact]
        public void FocusCannotChangeOfflineOnceAllTilesAreAcquiredOrWhileTheLayerIsLocked()
        {
            using (var fixture = new PluginFixture(connect: false))
            {
                // The layer has a single tile, so marking that tile acquired below means every
                // tile of the layer is acquired.
                var layer = fixture.AddTileLayer(1, 1);
                // The fixture was built without a connection, so this panel cannot edit focus; a
                // new panel is created after connecting.
                Assert.False(fixture.Plugin.CreateTileSetPanel(layer).FocusOptionsViewModel.CanEditFocus);

                fixture.Plugin.InstrumentsManager.ConnectToPhenom(fixture.Instrument, "maps", "phenom", false, false);
                var focus = fixture.Plugin.CreateTileSetPanel(layer).FocusOptionsViewModel;
                Assert.True(focus.SetFocus1Command.CanExecute(null));
                // Locking the layer in the host disables the point commands, and unlocking enables
                // them again.
                fixture.Host.LayerLocks.SetLocked(layer.Guid, true);
                Assert.False(focus.SetFocus1Command.CanExecute(null));
                fixture.Host.LayerLocks.SetLocked(layer.Guid, false);
                Assert.True(focus.SetFixedWDCommand.CanExecute(null));

                PluginFixture.MarkAcquired(layer.Tiles[0, 0]);
                Assert.False(focus.SetFixedWDCommand.CanExecute(null));
            }
        }
    }
}
