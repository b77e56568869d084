/*
 * Drives the two tile-layer context-menu commands of the plug-in. One applies a tile set's
 * acquisition parameters to the simulated instrument in the background, behind a cancellable
 * progress dialog that logs each phase to the host output. The other copies the instrument's
 * values into the tile set. Because the host prints from other threads, the tests follow an apply
 * run by polling the output text. They then check the final instrument state, cancellation,
 * refusal messages, the use of the layer's tile HFW and when each command is enabled.
 * SelectTileLayer, Apply and WaitUntilClosed hold the steps the tests share.
 */
using System.Linq;
using System.Threading;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Services.Layers;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;
using PhenomWorld.Net;
using Rendario.Applications.Perseus.Base.Types;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class LayerTreeMenuTests
    {
        [Fact]
        public void ApplyingTheTileSetToTheMicroscopeShowsEachPhaseAndLeavesTheInstrumentWithItsValues()
        {
            using (var fixture = new PluginFixture())
            {
                var parameters = SelectTileLayer(fixture);
                // The instrument starts in low vacuum, so applying the SE detector has to raise it
                // to high vacuum, and that phase must appear in the log below.
                fixture.Phenom.SetVacuumAsync(VacuumLevel.Low, null, CancellationToken.None).Wait();
                parameters.Detector = DetectorMode.SE;
                parameters.HighVoltage = 10000;
                parameters.FrameCount = 4;
                parameters.FocusSettings.CurrentFocusStrategy = FocusStrategy.Fixed;
                parameters.FocusSettings.FixedWorkingDistance = 6e-3;

                // Apply returns as soon as the first phase is logged, so the cancel button is
                // checked while the run is still going; after the close it must be disabled.
                var progress = Apply(fixture, "Enabling SED");
                Assert.True(progress.CancelButton.IsEnabled);
                WaitUntilClosed(fixture);

                var output = fixture.Output.ToString();
                Assert.Contains("[Apply settings] Enabling SED... (remaining time:  less than 3 s)", output);
                Assert.Contains("[Apply settings] Setting High vacuum... (pressure: 60 Pa, stabilizing)", output);
                Assert.Contains("[Apply settings] Setting acquisition parameters...", output);
                Assert.Contains("[Apply settings] Setting WD to 6.000 mm...", output);
                Assert.False(progress.CancelButton.IsEnabled);
                // After the close the instrument holds every applied value: the SE mode has become
                // the SED detector, and the fixed 6 mm WD has been set.
                Assert.Equal(new object[] { DetectorType.Sed, VacuumLevel.High, 10000.0, 4, 6e-3 },
                    new object[] { fixture.Phenom.Detector, fixture.Phenom.Vacuum, fixture.Phenom.HighVoltage, fixture.Phenom.FrameCount, fixture.Phenom.WD });

                // From the SED in high vacuum to another detector in a lower vacuum
                parameters.Detector = DetectorMode.TopoB;
                parameters.Vacuum = Vacuum.Low;
                // The output is cleared so that the checks below see only the lines of the second
                // run.
                fixture.Output.GetStringBuilder().Clear();
                // This run starts from SED in high vacuum and must switch detector and lower the
                // vacuum without logging an error.
                Apply(fixture, "Setting Low vacuum");
                WaitUntilClosed(fixture);
                Assert.DoesNotContain("[Error]", fixture.Output.ToString());
                Assert.Equal((DetectorType.TopoB, VacuumLevel.Low), (fixture.Phenom.Detector, fixture.Phenom.Vacuum));
            }
        }

        [Fact]
        public void CancelStopsTheSedPhaseAndARefusalShowsItsReason()
        {
            using (var fixture = new PluginFixture())
            {
                var parameters = SelectTileLayer(fixture);
                parameters.Detector = DetectorMode.SE;
                parameters.HighVoltage = 10000;

                // Cancelling during the SED phase leaves SED off and the high voltage at 15000
                // rather than the requested 10000, so no later phase ran.
                Apply(fixture, "Enabling SED").CancelCommand.Execute(null);
                WaitUntilClosed(fixture);
                Assert.False(fixture.Phenom.SedEnabled);
                Assert.Equal(15000, fixture.Phenom.HighVoltage);

                parameters.Detector = DetectorMode.BsdFull;
                parameters.HighVoltage = 30000;
                // Here the high voltage of 30000 cannot be applied, and the error line naming that
                // value must appear within the polling window.
                fixture.Plugin.LayerTreeTileLayerContextMenu.ApplyGridSettingsToMicroscopeCommand.Execute(null);
                PluginFixture.WaitUntil(() => fixture.Output.ToString().Contains("[Error] It was not possible to apply tile set settings:\r\nHigh voltage 30000"));
            }
        }

        [Fact]
        public void ApplyingTheMicroscopeToTheTileSetGivesItTheInstrumentsValuesButTheFieldWidth()
        {
            using (var fixture = new PluginFixture())
            {
                var parameters = SelectTileLayer(fixture);
                fixture.Phenom.HighVoltage = 5000;
                fixture.Phenom.FieldWidth = 20e-6;

                // The copy takes the instrument's 5000 high voltage but not its 20 µm field width:
                // the tile set keeps the 50 µm HFW the fixture gave its layer, while its
                // resolution width becomes 960.
                fixture.Plugin.LayerTreeTileLayerContextMenu.ApplyMicroscopeSettingsToGridCommand.Execute(null);

                Assert.Equal(5000, parameters.HighVoltage);
                Assert.Equal(50e-6, parameters.Hfw);
                Assert.Equal(960, parameters.Resolution.Width);
            }
        }

        [Fact]
        public void ATileSetIsAppliedAndWarnedAtItsLayersTileHfw()
        {
            using (var fixture = new PluginFixture())
            {
                SelectTileLayer(fixture);
                var layer = (TileLayer)fixture.Host.Selection.CurrentLayer;
                // The applied field width comes from the layer's tile HFW, 55 µm here, not from
                // the acquisition parameters.
                layer.TileHfw = Length.FromMeters(55e-6);
                fixture.Plugin.LayerTreeTileLayerContextMenu.ApplyGridSettingsToMicroscopeCommand.Execute(null);
                WaitUntilClosed(fixture);
                Assert.Equal(55e-6, fixture.Phenom.FieldWidth);

                var large = fixture.AddTileLayer();
                // A 1.5 mm tile HFW is large enough for the panel to show its HFW limit warning.
                large.TileHfw = Length.FromMeters(1.5e-3);
                Assert.True(fixture.Plugin.CreateTileSetPanel(large).DisplayHfwLimitWarning);
            }
        }

        [Fact]
        public void CommandsNeedAnIdleConnectedPhenomTileLayerThatMayChangeAndForTheSecondNoAcquiredTiles()
        {
            using (var fixture = new PluginFixture())
            {
                var menu = fixture.Plugin.LayerTreeTileLayerContextMenu;
                // Enabled checks only the apply-to-microscope command; the other command is
                // checked only where its rule differs.
                bool Enabled() => menu.ApplyGridSettingsToMicroscopeCommand.CanExecute(null);
                Assert.False(Enabled());
                SelectTileLayer(fixture);
                Assert.True(Enabled() && menu.ApplyMicroscopeSettingsToGridCommand.CanExecute(null));

                // The command is disabled while the host's job director runs another job and while
                // the system lock is set.
                fixture.WhileBusy(() => Assert.False(Enabled()));
                fixture.Host.SystemLock.IsLocked = true;
                Assert.False(Enabled());
                fixture.Host.SystemLock.IsLocked = false;

                var layer = (TileLayer)fixture.Host.Selection.CurrentLayer;
                // With an acquired tile, applying to the instrument stays allowed, but copying
                // instrument values into the tile set does not.
                PluginFixture.MarkAcquired(layer.Tiles[0, 0]);
                Assert.True(Enabled());
                Assert.False(menu.ApplyMicroscopeSettingsToGridCommand.CanExecute(null));

                // Each of these disables the command: removing the layer's permissions, selecting
                // a tile layer created with a default guid instead of the plug-in's, and
                // disconnecting.
                layer.Permissions = LayerPermission.None;
                Assert.False(Enabled());
                fixture.Host.Selection.CurrentLayer = fixture.Project.AddLayer(new TileLayer("Other", default, layer.Tiles[0, 0].Position, 1, 1, layer.TileHfw, 0, layer.ScanResolution));
                Assert.False(Enabled());
                fixture.Host.Selection.CurrentLayer = layer;
                layer.Permissions = LayerPermission.All;
                fixture.Plugin.InstrumentsManager.Disconnect();
                Assert.False(Enabled());
            }
        }

        /// <summary>
        /// Adds a 3 by 3 tile layer and makes it the host's current selection, which the menu
        /// commands act on. Returns the layer's cached acquisition parameters, so edits to them
        /// change what is applied.
        /// </summary>
        private static PhenomAcquisitionParameters SelectTileLayer(PluginFixture fixture)
        {
            var layer = fixture.AddTileLayer();
            fixture.Host.Selection.CurrentLayer = layer;
            return PluginFixture.Parameters(layer);
        }

        /// <summary>
        /// Starts applying the current tile set to the microscope; the progress dialog, once it shows the text.
        /// </summary>
        private static ProgressDialogViewModel Apply(PluginFixture fixture, string description)
        {
            fixture.Plugin.LayerTreeTileLayerContextMenu.ApplyGridSettingsToMicroscopeCommand.Execute(null);
            PluginFixture.WaitUntil(() => fixture.Output.ToString().Contains($"[Apply settings] {description}"));
            // Single requires exactly one open progress dialog, so any earlier run must already
            // have closed.
            return fixture.Host.Dialogs.OpenDialogs.OfType<ProgressDialogViewModel>().Single();
        }

        /// <summary>
        /// The closed line marks the end of an apply run, whether it finished, failed or was
        /// cancelled; WaitUntil fails the test if that line does not appear within about five
        /// seconds.
        /// </summary>
        private static void WaitUntilClosed(PluginFixture fixture)
        {
            PluginFixture.WaitUntil(() => fixture.Output.ToString().Contains("[Apply settings] closed"));
        }
    }
}
