/*
 * Runs the connect dialog against a fixture that does not connect at start: refresh finds two
 * instruments and selects the first, a wrong password fails while the right one connects, and
 * after disconnecting the dialog shows the user only for the instrument it connected to.
 */
using System.Linq;
using Maps.Plugin.Phenom.ViewModels;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class ConnectDialogTests
    {
        [Fact]
        public void RefreshListsTheInstrumentsAndTheRightPasswordConnectsTheSelectedOne()
        {
            using (var fixture = new PluginFixture(connect: false))
            {
                // The plug-in is started before the dialog is opened by its title.
                fixture.Plugin.StartAsync().Wait();
                var dialog = fixture.OpenDialog<PhenomConnectViewModel>("Connect to Phenom");

                dialog.RefreshCommand.Execute(null);
                // Refresh runs in the background; WaitUntil polls until the command can run again
                // and both instruments are listed.
                PluginFixture.WaitUntil(() => dialog.RefreshCommand.CanExecute(null) && dialog.AvailablePhenoms.Count == 2);
                Assert.Equal(new[] { "MVE0101", "MVE0202" }, dialog.AvailablePhenoms.Select(phenom => phenom.ToString()));
                Assert.Equal("MVE0101", dialog.SelectedPhenom.ToString());
                Assert.True(dialog.CredentialsVisible && dialog.RememberRequestedEnabled);

                // Connect reads its password from a PasswordBox, then goes this way
                var manager = fixture.Plugin.InstrumentsManager;
                // A wrong password returns false and leaves the microscope manager disconnected.
                Assert.False(manager.ConnectToPhenom(dialog.SelectedPhenom, "maps", "wrong", dialog.RecconnectRequested, true));
                Assert.False(fixture.Plugin.MicroscopeManager.IsConnected);
                Assert.True(manager.ConnectToPhenom(dialog.SelectedPhenom, "maps", "phenom", dialog.RecconnectRequested, true));
                Assert.Equal("MVE0101", fixture.Plugin.MicroscopeManager.Phenom.InstrumentID);

                dialog.DisconnectCommand.Execute(null);
                Assert.False(fixture.Plugin.MicroscopeManager.IsConnected);
                dialog.RefreshCommand.Execute(null);
                PluginFixture.WaitUntil(() => dialog.AvailablePhenoms.Count == 2);
                // Selecting the other instrument shows no user; returning to MVE0101 brings back
                // the user of the successful connect, with remembering on and no longer
                // changeable.
                dialog.SelectedPhenom = dialog.AvailablePhenoms[1];
                Assert.Null(dialog.User);
                dialog.SelectedPhenom = dialog.AvailablePhenoms[0];
                Assert.Equal("maps", dialog.User);
                Assert.True(dialog.RememberRequested);
                Assert.False(dialog.RememberRequestedEnabled);
            }
        }
    }
}
