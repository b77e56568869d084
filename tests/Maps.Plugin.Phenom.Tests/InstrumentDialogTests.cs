/*
 * Opens the instrument dialog from the main menu and checks the identity, type, version and state
 * it shows for the simulated instrument. The state text follows whichever holder has exclusive
 * access to the instrument. Disconnecting asks for confirmation, and the scripted answers "no"
 * then "yes" decide the two prompts in order.
 */
using Maps.Plugin.Phenom.ViewModels;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class InstrumentDialogTests
    {
        [Fact]
        public void MainMenuShowsTheInstrumentItsLockAndDisconnectsOnlyOnYes()
        {
            using (var fixture = new PluginFixture("no\nyes\n"))
            {
                fixture.Plugin.MainMenu.OpenPhenomInstrumentCommand.Execute(null);
                var dialog = fixture.OpenDialog<PhenomInstrumentViewModel>("Phenom instrument");

                Assert.Equal("MVE0101", dialog.InstrumentName);
                Assert.Equal("localhost", dialog.InstrumentAddress);
                Assert.Equal("Phenom XL", dialog.InstrumentType);
                Assert.Equal("6.8.0 (simulated)", dialog.InstrumentVersion);
                Assert.Equal("Connected", dialog.InstrumentState);

                fixture.Phenom.SetExclusiveAccess("Phenom ProSuite");
                Assert.Equal("Connected, locked by Phenom ProSuite", dialog.InstrumentState);
                fixture.Phenom.SetExclusiveAccess(null);
                Assert.Equal("Connected", dialog.InstrumentState);

                // The first prompt reads "no", so the connection stays. The second reads "yes" and
                // disconnects, after which the state reads Offline and the dialog is no longer
                // open.
                dialog.DisconnectCommand.Execute(null);
                Assert.True(fixture.Plugin.MicroscopeManager.IsConnected);
                dialog.DisconnectCommand.Execute(null);
                Assert.False(fixture.Plugin.MicroscopeManager.IsConnected);
                Assert.Equal("Offline", dialog.InstrumentState);
                Assert.Null(fixture.OpenDialog<PhenomInstrumentViewModel>("Phenom instrument"));
            }
        }
    }
}
