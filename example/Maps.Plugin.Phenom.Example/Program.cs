using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Maps.Plugin.Phenom.ViewModels;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;

namespace Maps.Plugin.Phenom.Example
{
    /// <summary>
    /// Plays the MAPS host: sets up its services with the simulated instruments of the setting, opens a project,
    /// starts the plug-in and prints what it shows. Dialog answers come from the console.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var host = new MapsHost(Path.Combine(Path.GetTempPath(), "maps-phenom-example"),
                ConfigurationManager.AppSettings["PhenomInstruments"], Console.Out, Console.In);
            host.OpenProject("Example project");

            var plugin = new PhenomPlugin(host.Services);
            plugin.StartAsync().Wait();
            plugin.MainMenu.OpenPhenomInstrumentCommand.Execute(null);

            foreach (var content in host.Dialogs.OpenDialogs.OfType<CustomContentDialogViewModel<object>>().Select(dialog => dialog.Content))
            {
                switch (content)
                {
                    case PhenomConnectViewModel connect:
                        Console.WriteLine($"Phenom instruments found: {string.Join(", ", connect.AvailablePhenoms)}");
                        break;
                    case PhenomInstrumentViewModel instrument:
                        Console.WriteLine($"Phenom instrument: {instrument.InstrumentName}, {instrument.InstrumentState}");
                        break;
                }
            }
            Console.WriteLine($"Snapshot enabled: {plugin.Toolbar.SnapshotCommand.CanExecute(null)}");
        }
    }
}
