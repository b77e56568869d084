/*
 * Tests for the plugin toolbar, driven against the fixture's instrument and project. Snapshot and
 * NavCam import each add one image layer placed and sized from the instrument. Live imaging is
 * toggled on and off through the same command. The last test walks through the conditions that
 * enable the commands: a connection, no busy operation, an unlocked system and an open project,
 * with standby blocking only the snapshot.
 */
using System.Drawing;
using System.Linq;
using Maps.Plugins.Services.Layers;
using PhenomWorld.Net;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class ToolbarTests
    {
        [Fact]
        public void SnapshotAddsAnImageLayerWithTheInstrumentsImage()
        {
            using (var fixture = new PluginFixture())
            {
                // The stage is moved in metres, and the snapshot layer must take this position.
                fixture.Phenom.MoveTo(1e-3, 2e-3);
                fixture.Plugin.Toolbar.SnapshotCommand.Execute(null);

                var layer = Assert.IsType<ImageLayer>(Assert.Single(fixture.Project.Layers));
                Assert.Equal(1e-3, layer.Position.X.Meters);
                Assert.Equal(2e-3, layer.Position.Y.Meters);
                Assert.Equal(fixture.Phenom.FieldWidth, layer.FieldWidth.Meters);
                using (var image = new Bitmap(layer.ImagePath))
                {
                    Assert.Equal(new Size(960, 600), image.Size);
                    // Samples 100 points along a diagonal: i = 99 gives (891, 594), still inside
                    // 960 × 600. More than 20 distinct red values shows a real image and not a
                    // flat fill.
                    var greys = Enumerable.Range(0, 100).Select(i => image.GetPixel(i * 9, i * 6).R).Distinct();
                    Assert.True(greys.Count() > 20);
                }
            }
        }

        [Fact]
        public void ImportNavCamAddsTheNavCamImageAndReturnsToSem()
        {
            using (var fixture = new PluginFixture())
            {
                fixture.Plugin.Toolbar.ImportNavCamCommand.Execute(null);

                var layer = Assert.IsType<ImageLayer>(Assert.Single(fixture.Project.Layers));
                Assert.Equal(fixture.Phenom.NavCamFieldWidth, layer.FieldWidth.Meters);
                // The import switches to the NavCam and must leave the instrument back in SEM
                // mode.
                Assert.Equal(OperationalMode.SEM, fixture.Phenom.OperationalMode);
            }
        }

        [Fact]
        public void LiveImagingStreamsToTheViewerUntilStopped()
        {
            using (var fixture = new PluginFixture())
            {
                var toolbar = fixture.Plugin.Toolbar;
                toolbar.ToggleLiveImagingCommand.Execute(null);
                Assert.True(fixture.Plugin.LiveImagingSource.IsRunning);
                // Frames arrive asynchronously, so the test polls until the viewer receives one.
                PluginFixture.WaitUntil(() => fixture.Host.Viewer.LiveImage != null);

                toolbar.ToggleLiveImagingCommand.Execute(null);
                Assert.False(fixture.Plugin.LiveImagingSource.IsRunning);
                // Stop is called again on a source that is already stopped; the test fails if that
                // call throws.
                fixture.Plugin.LiveImagingSource.Stop();
            }
        }

        [Fact]
        public void CommandsNeedAConnectedIdleUnlockedInstrumentAndAProject()
        {
            // Built without a connection, so both commands start disabled.
            using (var fixture = new PluginFixture(connect: false))
            {
                var toolbar = fixture.Plugin.Toolbar;
                Assert.False(toolbar.SnapshotCommand.CanExecute(null) || toolbar.ImportNavCamCommand.CanExecute(null));

                fixture.Plugin.InstrumentsManager.ConnectToPhenom(fixture.Instrument, "maps", "phenom", false, false);
                Assert.True(toolbar.SnapshotCommand.CanExecute(null) && toolbar.ImportNavCamCommand.CanExecute(null));
                // Both commands stay disabled for as long as the fixture keeps the instrument
                // busy.
                fixture.WhileBusy(() => Assert.False(toolbar.SnapshotCommand.CanExecute(null) || toolbar.ImportNavCamCommand.CanExecute(null)));

                fixture.Host.SystemLock.IsLocked = true;
                Assert.False(toolbar.SnapshotCommand.CanExecute(null) || toolbar.ImportNavCamCommand.CanExecute(null));
                fixture.Host.SystemLock.IsLocked = false;

                // Standby blocks the snapshot but not the NavCam import.
                fixture.Phenom.SetInstrumentMode(InstrumentMode.Standby);
                Assert.False(toolbar.SnapshotCommand.CanExecute(null));
                Assert.True(toolbar.ImportNavCamCommand.CanExecute(null));

                // Without a current project the import has nowhere to add its layer, so it is
                // disabled.
                fixture.Host.Projects.CurrentProject = null;
                Assert.False(toolbar.ImportNavCamCommand.CanExecute(null));
            }
        }
    }
}
