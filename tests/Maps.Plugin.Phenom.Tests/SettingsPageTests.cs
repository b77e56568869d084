/*
 * Checks the settings page against the known-instrument list that the instruments manager builds
 * as it connects, and against the startup choices the page stores. Removing a known instrument
 * needs a confirmed prompt. The default instrument and the start options survive a restart of the
 * plug-in on the same host. Starting offline connects to nothing. A default that needs a password,
 * which the settings do not keep, ends in the connect dialog showing its error. A last test checks
 * that reconnecting to the same instrument under another user replaces its stored entry.
 */
using System.Linq;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.ViewModels;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class SettingsPageTests
    {
        /// <summary>
        /// The second simulated instrument, which the fixture's instrument list gives no user or
        /// password.
        /// </summary>
        private static readonly PhenomInstrument Open = new PhenomInstrument("MVE0202", "MVE0202", "localhost:2", null);

        [Fact]
        public void PageRemovesAKnownInstrumentOnYesAndTheNextStartConnectsToTheDefault()
        {
            using (var fixture = new PluginFixture("no\nyes\n", connect: false))
            {
                var manager = fixture.Plugin.InstrumentsManager;
                // Both connections are recorded, and the page lists them in connection order,
                // keeping the first one's user.
                Assert.True(manager.ConnectToPhenom(fixture.Instrument, "maps", "phenom", false, true));
                Assert.True(manager.ConnectToPhenom(Open, null, null, false, true));
                var page = fixture.Plugin.SettingsPage;
                Assert.Equal(new[] { "MVE0101", "MVE0202" }, page.KnownPhenomInstruments.Select(known => known.ToString()));
                Assert.Equal("maps", page.KnownPhenomInstruments[0].User);

                // With answers "no" then "yes", the first delete is declined and both entries
                // remain; the second delete removes the first instrument.
                page.DeleteCommand.Execute(page.KnownPhenomInstruments[0]);
                Assert.Equal(2, page.KnownPhenomInstruments.Count);
                page.DeleteCommand.Execute(page.KnownPhenomInstruments[0]);
                Assert.Equal(new[] { "MVE0202" }, page.KnownPhenomInstruments.Select(known => known.ToString()));

                // Choosing to start with the remaining instrument marks the page dirty until Apply
                // stores the choice.
                page.StartWithMicroscope = true;
                page.SelectedInstrument = page.KnownPhenomInstruments[0];
                Assert.True(page.IsDirty);
                page.Apply();
                Assert.False(page.IsDirty);

                // Restart builds a new plug-in on the same host, so it reads the settings just
                // applied and connects to the chosen default without opening any dialog.
                var plugin = fixture.Restart();
                Assert.Equal("MVE0202", plugin.MicroscopeManager.Phenom.InstrumentID);
                Assert.True(plugin.SettingsPage.StartWithMicroscope);
                Assert.Empty(fixture.Host.Dialogs.OpenDialogs);
            }
        }

        [Fact]
        public void StartOfflineConnectsToNothingAndAFailedDefaultShowsTheConnectDialogWithItsError()
        {
            using (var fixture = new PluginFixture(connect: false))
            {
                // With StartOffline applied, the restarted plug-in stays disconnected and opens no
                // dialog.
                fixture.Plugin.SettingsPage.StartOffline = true;
                fixture.Plugin.SettingsPage.Apply();
                var plugin = fixture.Restart();
                Assert.False(plugin.MicroscopeManager.IsConnected);
                Assert.Empty(fixture.Host.Dialogs.OpenDialogs);

                // The default instrument asks a password, which the settings do not keep
                plugin.Settings.StartOffline = false;
                plugin.Settings.DefaultPhenomInstrument = fixture.Instrument;
                plugin = fixture.Restart();
                Assert.False(plugin.MicroscopeManager.IsConnected);
                var dialog = fixture.OpenDialog<PhenomConnectViewModel>("Connect to Phenom");
                Assert.True(dialog.ConnectionErrorOccured);
                Assert.Equal(fixture.Instrument, dialog.SelectedPhenom);
            }
        }

        [Fact]
        public void StartWithMicroscopeAppliedAfterStartOfflineKeepsTheChosenInstrument()
        {
            using (var fixture = new PluginFixture(connect: false))
            {
                Assert.True(fixture.Plugin.InstrumentsManager.ConnectToPhenom(Open, null, null, false, true));
                var page = fixture.Plugin.SettingsPage;
                page.StartOffline = true;
                page.Apply();

                // A second Apply that clears StartOffline and turns on start-with-microscope keeps
                // the selected instrument as the default, and a restart connects to it.
                page.StartOffline = false;
                page.StartWithMicroscope = true;
                page.SelectedInstrument = page.KnownPhenomInstruments[0];
                page.Apply();
                Assert.Equal(Open, fixture.Plugin.Settings.DefaultPhenomInstrument);
                Assert.True(page.StartWithMicroscope);
                Assert.Equal("MVE0202", fixture.Restart().MicroscopeManager.Phenom.InstrumentID);
            }
        }

        [Fact]
        public void AReconnectionAsAnotherUserBecomesTheDefaultAndLastInstrument()
        {
            using (var fixture = new PluginFixture(connect: false))
            {
                var manager = fixture.Plugin.InstrumentsManager;
                // The same instrument is connected twice under two different user names. After a
                // restart it has one known entry, and the later user is the one kept as default,
                // last and known instrument.
                Assert.True(manager.ConnectToPhenom(Open, "alice", null, true, true));
                Assert.True(manager.ConnectToPhenom(Open, "bob", null, true, true));

                var settings = fixture.Restart().Settings;
                Assert.Equal(new[] { "bob", "bob", "bob" },
                    new[] { settings.DefaultPhenomInstrument, settings.LastPhenomInstrument, settings.KnownPhenomInstruments.Single() }.Select(known => known.User));
            }
        }
    }
}
