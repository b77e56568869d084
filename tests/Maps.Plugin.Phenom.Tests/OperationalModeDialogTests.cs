/*
 * Checks the operational-mode dialog that opens when the instrument leaves SEM imaging. Its
 * caption, message and button follow the instrument's state: standby, NavCam, unloaded, error and
 * disconnected. The move command returns the instrument to operational SEM mode and closes the
 * dialog. Continuing offline disconnects only at the second, confirmed prompt. A third test checks
 * that no dialog opens without a project, and that a NavCam import started by the plug-in logs its
 * progress instead of opening the dialog.
 */
using System.Threading;
using Maps.Plugin.Phenom.ViewModels;
using PhenomWorld.Net;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class OperationalModeDialogTests
    {
        [Fact]
        public void LeavingSemImagingOpensTheDialogAndMoveToSemActivatesAndClosesIt()
        {
            using (var fixture = new PluginFixture())
            {
                // Standby alone opens the dialog; no command is executed first.
                fixture.Phenom.SetInstrumentMode(InstrumentMode.Standby);
                var dialog = fixture.OpenDialog<OperationalModeContentViewModel>("Phenom instrument");
                Assert.Equal("Instrument is on standby", dialog.Caption);
                Assert.Equal("Activate the instrument to continue.", dialog.Message);
                Assert.Equal("Activate and move to SEM", dialog.ButtonCaption);

                dialog.MoveToSemCommand.Execute(null);
                // While the move runs, progress is shown and the command cannot start again; the
                // dialog closes once the instrument reaches SEM.
                Assert.True(dialog.ProgressVisible);
                Assert.False(dialog.MoveToSemCommand.CanExecute(null));
                PluginFixture.WaitUntil(() => fixture.Host.Dialogs.OpenDialogs.Count == 0);
                Assert.Equal(InstrumentMode.Operational, fixture.Phenom.InstrumentMode);
                Assert.Equal(OperationalMode.SEM, fixture.Phenom.OperationalMode);
            }
        }

        [Fact]
        public void EachStateHasItsMessageAndContinueOfflineDisconnectsOnlyOnYes()
        {
            using (var fixture = new PluginFixture("no\nyes\n"))
            {
                fixture.Phenom.MoveToNavCamAsync(CancellationToken.None).Wait();
                var dialog = fixture.OpenDialog<OperationalModeContentViewModel>("Phenom instrument");
                Assert.Equal("Sample is under NavCam", dialog.Caption);

                fixture.Phenom.UnloadAsync(CancellationToken.None).Wait();
                Assert.Equal("Sample is unloaded", dialog.Caption);
                Assert.Equal("Close the door and move to SEM", dialog.ButtonCaption);
                fixture.Phenom.SetInstrumentMode(InstrumentMode.Error);
                Assert.Equal("Instrument is in an error state", dialog.Caption);
                Assert.False(dialog.MovetoSemVisible);

                // The scripted answers are "no" then "yes". The first attempt keeps the
                // connection; the second disconnects and closes the dialog, whose text then reads
                // as not connected.
                dialog.ContinueOfflineCommand.Execute(null);
                Assert.True(fixture.Plugin.MicroscopeManager.IsConnected);
                dialog.ContinueOfflineCommand.Execute(null);
                Assert.False(fixture.Plugin.MicroscopeManager.IsConnected);
                Assert.Empty(fixture.Host.Dialogs.OpenDialogs);
                Assert.Equal(("Not connected", "Instrument is not connected."), (dialog.Caption, dialog.Message));
            }
        }

        [Fact]
        public void WithoutAProjectNoDialogOpensAndANavCamJobShowsProgressInstead()
        {
            using (var fixture = new PluginFixture(openProject: false))
            {
                fixture.Phenom.SetInstrumentMode(InstrumentMode.Standby);
                Assert.Empty(fixture.Host.Dialogs.OpenDialogs);
                fixture.Phenom.ActivateAsync(CancellationToken.None).Wait();
                // The instrument is back in SEM before the project opens, so opening the project
                // finds no state to report.
                fixture.Phenom.MoveToSemAsync(CancellationToken.None).Wait();

                fixture.Host.OpenProject("Project");
                // The move to NavCam for the import is the plug-in's own step, so it shows in the
                // progress log and the instrument dialog stays closed.
                fixture.Plugin.Toolbar.ImportNavCamCommand.Execute(null);
                Assert.Contains("[Operational mode changing] Moving to NavCam", fixture.Output.ToString());
                Assert.DoesNotContain("[Phenom instrument] opened", fixture.Output.ToString());
                Assert.Empty(fixture.Host.Dialogs.OpenDialogs);
            }
        }
    }
}
