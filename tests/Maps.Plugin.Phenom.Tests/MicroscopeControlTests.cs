/*
 * Checks that the microscope control panel mirrors the simulated instrument's working distance,
 * its limits, brightness and contrast. The panel's own edits reach the instrument only after a
 * delay. The auto focus and auto contrast-brightness commands update both the instrument and the
 * panel. Because writes are delayed, the tests poll with WaitUntil instead of reading right away.
 */
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class MicroscopeControlTests
    {
        [Fact]
        public void PanelFollowsTheInstrumentSendsItsChangesAfterTheDebounceAndRunsAutoFunctions()
        {
            using (var fixture = new PluginFixture())
            {
                var panel = fixture.Plugin.MicroscopeControl;
                Assert.Equal(fixture.Phenom.WD, panel.WorkingDistance);
                Assert.Equal(1e-3, panel.WorkingDistanceMin);
                Assert.Equal(12e-3, panel.WorkingDistanceMax);
                Assert.Equal(0.5, panel.Brightness);
                Assert.Equal(50, panel.Contrast);

                fixture.Phenom.WD = 7e-3;
                Assert.Equal(7e-3, panel.WorkingDistance);

                panel.Brightness = 0.7;
                // Right after the edit the instrument still has the old brightness of 0.5; the new
                // value only arrives after the delay.
                Assert.Equal(0.5, fixture.Phenom.Brightness);
                PluginFixture.WaitUntil(() => fixture.Phenom.Brightness == 0.7);

                panel.AutoFocusCommand.Execute(null);
                PluginFixture.WaitUntil(() => fixture.Phenom.WD != 7e-3);
                // Auto focus lands the simulated WD between 4.5 and 5.5 mm, and the panel follows
                // the instrument's new value.
                Assert.InRange(panel.WorkingDistance, 4.5e-3, 5.5e-3);
                Assert.Equal(fixture.Phenom.WD, panel.WorkingDistance);

                panel.AutoCBCommand.Execute(null);
                PluginFixture.WaitUntil(() => fixture.Phenom.Contrast != 50);
                Assert.Equal(fixture.Phenom.Contrast, panel.Contrast);
                Assert.Equal(fixture.Phenom.Brightness, panel.Brightness);
            }
        }

        [Fact]
        public void BrightnessAndContrastChangedTogetherBothReachTheInstrument()
        {
            using (var fixture = new PluginFixture())
            {
                var panel = fixture.Plugin.MicroscopeControl;
                // Two edits made back to back must both be sent, not only the last one.
                panel.Brightness = 0.7;
                panel.Contrast = 60;

                PluginFixture.WaitUntil(() => fixture.Phenom.Contrast == 60);
                PluginFixture.WaitUntil(() => fixture.Phenom.Brightness == 0.7);
            }
        }
    }
}
