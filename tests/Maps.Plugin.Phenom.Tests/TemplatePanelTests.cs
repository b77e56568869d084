/*
 * Checks the template panel of the plug-in. Its Use flags and values are written into the
 * template's acquisition parameters. The HFW range is enforced only while HFW is used. Choosing a
 * detector mode that needs SED forces and locks high vacuum only while the detector is used. A
 * template without acquisition parameters still accepts edits.
 */
using Maps.Plugin.Phenom.Manager;
using Maps.Plugins.Services.Layers;
using Maps.Plugins.ViewModels;
using Rendario.Applications.Perseus.Base.Types;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class TemplatePanelTests
    {
        [Fact]
        public void UseFlagsReachTheTemplateAndHfwIsCheckedOnlyWhileUsed()
        {
            using (var fixture = new PluginFixture())
            {
                var parameters = new PhenomAcquisitionParameters();
                var panel = fixture.Plugin.CreateTemplatePanel(new TileSetTemplate(fixture.AddTileLayer(), parameters, false));

                panel.UseFrameCount = true;
                panel.UseHighVoltage = true;
                Assert.True(parameters.UseFrameCount && parameters.UseHighVoltage && !parameters.UseHfw);

                // While HFW is unused, 5 mm (5000 µm) passes even though it lies outside the 1 to
                // 2000 µm range. Once HFW is used, 4 mm (4000 µm) is refused with that message,
                // and 1 mm (1000 µm) is accepted.
                panel.Hfw = 5e-3;
                Assert.Equal(5e-3, parameters.Hfw);
                panel.UseHfw = true;
                var refusal = Assert.Throws<ValidationException>(() => panel.Hfw = 4e-3);
                Assert.Equal("Tile HFW must a value between 1 µm and 2000 µm.", refusal.Message);
                panel.Hfw = 1e-3;
                Assert.Equal(1e-3, parameters.Hfw);
            }
        }

        [Fact]
        public void UsedDetectorNeedingSedUsesHighVacuumAndLocksIt()
        {
            using (var fixture = new PluginFixture())
            {
                var parameters = new PhenomAcquisitionParameters { Vacuum = Vacuum.Medium };
                var panel = fixture.Plugin.CreateTemplatePanel(new TileSetTemplate(fixture.AddTileLayer(), parameters, false));
                // The fourth detector preset is the one needing SED; selecting it while the
                // detector is unused leaves the medium vacuum unchanged and editable.
                var sed = panel.Presets.AvailableDetectorModes[3];

                panel.DetectorModeItem = sed;
                Assert.Equal(Vacuum.Medium, parameters.Vacuum);
                Assert.True(panel.CanEditVacuum);

                // After switching away, turning on UseDetector and selecting the SED preset again
                // turns on UseVacuum, sets high vacuum and locks it.
                panel.DetectorModeItem = panel.Presets.AvailableDetectorModes[0];
                panel.UseDetector = true;
                panel.DetectorModeItem = sed;
                Assert.True(parameters.UseVacuum);
                Assert.Equal(Vacuum.High, parameters.Vacuum);
                Assert.False(panel.CanEditVacuum);
            }
        }

        [Fact]
        public void ATemplateWithoutPhenomParametersTakesEditsWithoutThem()
        {
            using (var fixture = new PluginFixture())
            {
                // The parameters object is null here, yet the panel still keeps the edits and
                // reads them back.
                var panel = fixture.Plugin.CreateTemplatePanel(new TileSetTemplate(fixture.AddTileLayer(), null, false));

                panel.Resolution = new ScanResolution(1024, 768);
                panel.HighVoltage = 10000;
                panel.AveragingItem = panel.Presets.AveragingPresets[0];
                panel.Brightness = 0.3;
                Assert.Equal(new ScanResolution(1024, 768), panel.Resolution);
                Assert.Equal(0.3, panel.Brightness);
            }
        }
    }
}
