/*
 * Tests for the tile set panel, which edits the acquisition parameters of a tile layer created by
 * the fixture. The panel shows those parameters through preset items and writes valid edits back
 * to the parameter object or the layer. An invalid edit leaves the stored value as it was and
 * records one error message for that property. The tests also cover refused detectors, the vacuum
 * that the SED detector forces, and the half field width warning.
 */
using System.Linq;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.ViewModels;
using Maps.Plugins.DataTypes;
using PhenomWorld.Net;
using Rendario.Applications.Perseus.Base.Types;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class TileSetPanelTests
    {
        [Fact]
        public void PanelShowsTheParametersThroughPresetsAndPassesEditsThatKeepTheirRules()
        {
            using (var fixture = new PluginFixture())
            {
                var layer = fixture.AddTileLayer();
                // Parameters is taken from the layer before the panel exists, so the change to
                // FrameCount made next is what the panel shows as its averaging item.
                var parameters = PluginFixture.Parameters(layer);
                parameters.FrameCount = 7;
                var panel = fixture.Plugin.CreateTileSetPanel(layer);

                Assert.Equal("Image", panel.BeamSpotSizeItem.Name);
                Assert.Equal("BSD Full", panel.DetectorModeItem.Name);
                Assert.Equal("7", panel.AveragingItem.Name);
                Assert.Equal(new ScanResolution(456, 456), panel.Resolution);
                // Traced: 456 × 456 = 207936 pixels × 1e-7 s = 0.0207936 s per frame, and × 7
                // frames = 0.1455552 s, compared to six decimal places.
                Assert.Equal(456 * 456 * 1e-7 * 7, panel.SingleImageTimeNeeded.Value.TotalSeconds, 6);

                // The fourth averaging preset stands for 32 frames.
                panel.AveragingItem = panel.Presets.AveragingPresets[3];
                Assert.Equal(32, parameters.FrameCount);
                panel.HighVoltage = 10000;
                Assert.Equal(10000, parameters.HighVoltage);
                panel.AcquisitionOrder = TileAcquisitionOrder.Serpentine;
                Assert.Equal(TileAcquisitionOrder.Serpentine, layer.TileAcquisitionOrder);

                // Each of these values is out of range or malformed, so none of them should reach
                // the parameters.
                panel.HighVoltage = 30000;
                panel.BeamSpotSizeItem = new Parameter<double>(12, "12");
                panel.AveragingItem = new Parameter<int>(300, "300");
                panel.Resolution = ScanResolution.Empty;
                panel.Brightness = 2;
                panel.Contrast = -1;
                // The stored values are the ones held before the bad edits, including the 10000
                // volts set above.
                Assert.Equal(new[] { 10000, 3.3, 32, 456, 0.5, 50 },
                    new[] { parameters.HighVoltage, parameters.SpotSize, parameters.FrameCount, parameters.Resolution.Width, parameters.Brightness, parameters.Contrast });
                // Single() also checks that each property has exactly one error and not a pile of
                // them.
                Assert.Equal(new[]
                {
                    "High Voltage must be between 4800 and 20000",
                    "Beam intensity must be a decimal number between 1 and 10",
                    "Averaging must be a number between 1 and 255",
                    "Resolution is given by 'Width x Height' numbers",
                    "Brightness must be a number between 0.0 and 1.0",
                    "Contrast must be a number between 0.0 and 100.0",
                }, new[] { "HighVoltage", "BeamSpotSizeItem", "AveragingItem", "Resolution", "Brightness", "Contrast" }
                    .Select(property => panel.GetErrors(property).Cast<string>().Single()));

                // A valid value clears the high voltage error and is passed through.
                panel.HighVoltage = 5000;
                Assert.Empty(panel.GetErrors("HighVoltage"));
                Assert.Equal(5000, parameters.HighVoltage);
            }
        }

        [Fact]
        public void ADetectorTheInstrumentLacksIsRefusedAndOneNeedingSedForcesHighVacuum()
        {
            using (var fixture = new PluginFixture())
            {
                var layer = fixture.AddTileLayer();
                var parameters = PluginFixture.Parameters(layer);
                // Low vacuum is set before the panel is built, so the panel starts with vacuum
                // editable.
                parameters.Vacuum = Vacuum.Low;
                var panel = fixture.Plugin.CreateTileSetPanel(layer);
                Assert.True(panel.CanEditVacuum);
                var sed = panel.Presets.AvailableDetectorModes.Single(item => item.Name == "SED");

                // An instrument created with only the BSD Full detector, so selecting SED must be
                // refused.
                fixture.Plugin.MicroscopeManager.SetPhenom(new PhenomWorld.Net.Phenom("MVE0303", "localhost:3", null, null, DetectorType.BsdFull));
                panel.DetectorModeItem = sed;
                Assert.Equal("Selected detector cannot be used in the microscope", panel.GetErrors("DetectorModeItem").Cast<string>().Single());
                Assert.Equal(DetectorMode.BsdFull, parameters.Detector);

                fixture.Plugin.MicroscopeManager.SetPhenom(fixture.Phenom);
                // Selecting another mode first means SED is next set after an accepted value, not
                // repeated straight after the refused one.
                panel.DetectorModeItem = panel.Presets.AvailableDetectorModes[0];
                panel.DetectorModeItem = sed;
                Assert.Equal(DetectorMode.SE, parameters.Detector);
                // Choosing SED, stored as DetectorMode.SE, switches the vacuum to high and locks
                // it.
                Assert.Equal(Vacuum.High, parameters.Vacuum);
                Assert.False(panel.CanEditVacuum);
            }
        }

        [Fact]
        public void HfwWarningShowsOutsideTheSafeLimitsOnly()
        {
            using (var fixture = new PluginFixture())
            {
                var layer = fixture.AddTileLayer();
                var panel = fixture.Plugin.CreateTileSetPanel(layer);
                Assert.False(panel.DisplayHfwLimitWarning);

                // The layer takes its width as a Length, and the parameters hold it in metres.
                layer.TileHfw = Length.FromMeters(1.5e-3);
                Assert.Equal(1.5e-3, PluginFixture.Parameters(layer).Hfw);
                Assert.True(panel.DisplayHfwLimitWarning);

                // Three millimetres is an error rather than a warning, so the warning covers only
                // the band below the error limit.
                layer.TileHfw = Length.FromMeters(3e-3);
                Assert.True(panel.HasAnyErrors("TileHfw"));
                Assert.False(panel.DisplayHfwLimitWarning);
            }
        }
    }
}
