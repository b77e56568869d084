using System;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers;
using Maps.Plugins.Services.Layers.DataCache;
using Rendario.Applications.Perseus.Base.Types;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Maps.Plugin.Phenom.Tests
{
    /// <summary>
    /// The host with two simulated instruments, the first asking a user and password, and the plug-in it starts.
    /// </summary>
    internal sealed class PluginFixture : IDisposable
    {
        /// <summary>
        /// The first entry gives an address, a user and a password; the second gives only an
        /// address with a port.
        /// </summary>
        public const string Instruments = "MVE0101=localhost,maps,phenom;MVE0202=localhost:2";

        /// <summary>
        /// Each fixture gets a folder of its own, deleted on dispose, so that tests share no
        /// settings.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "phenom-tests", Guid.NewGuid().ToString("N"));

        public PluginFixture(string answers = "", bool connect = true, bool openProject = true)
        {
            // The host reads its answers to questions from this text, one per line.
            Host = new MapsHost(folder, Instruments, Output, new StringReader(answers));
            Plugin = new PhenomPlugin(Host.Services);
            if (openProject)
            {
                Project = Host.OpenProject("Project");
            }
            if (connect)
            {
                // Connects to the first instrument with the user and password its entry asks for.
                Assert.True(Plugin.InstrumentsManager.ConnectToPhenom(Instrument, "maps", "phenom", false, false));
            }
        }

        /// <summary>
        /// What the host prints; the plug-in prints from other threads, under a lock on this writer.
        /// </summary>
        public StringWriter Output { get; } = new LockedStringWriter();
        public MapsHost Host { get; }
        public PhenomPlugin Plugin { get; private set; }
        public Project Project { get; }
        public PhenomWorld.Net.Phenom Phenom => PhenomWorld.Net.Phenom.Instruments[0];
        public PhenomInstrument Instrument => new PhenomInstrument("MVE0101", "MVE0101", "localhost", null);

        /// <summary>
        /// The content of the open dialog with the caption, if any.
        /// </summary>
        public T OpenDialog<T>(string caption) where T : class =>
            Host.Dialogs.OpenDialogs.ToList().Where(dialog => dialog.Caption == caption)
                .Select(dialog => dialog.GetType().GetProperty("Content")?.GetValue(dialog) as T).FirstOrDefault(content => content != null);

        /// <summary>
        /// A Phenom tile layer of the project, around the stage's origin, with small tiles.
        /// </summary>
        public TileLayer AddTileLayer(uint columns = 3, uint rows = 3)
        {
            var layer = Project.AddLayer(new TileLayer("Tile set", PluginGuidHolder.Guid, new Position(Length.FromMeters(0), Length.FromMeters(0)),
                columns, rows, Length.FromMeters(50e-6), 0.1, new ScanResolution(456, 456)));
            // The parameters get the same 456 x 456 as the layer, which the panel then shows.
            Parameters(layer).Resolution = new ScanResolution(456, 456);
            return layer;
        }

        public static PhenomAcquisitionParameters Parameters(ITileLayer layer) =>
            MapsServices.GetService<ITileLayerDataCache<PhenomAcquisitionParameters>>().GetParameters(layer);

        /// <summary>
        /// The tile as the host shows it once acquired, without the plug-in.
        /// </summary>
        public static void MarkAcquired(ITile tile)
        {
            // A tile counts as acquired once an image is set with the flag, whatever the image
            // holds.
            using (var image = new System.Drawing.Bitmap(4, 4))
            {
                tile.SetImage(image, true);
            }
        }

        /// <summary>
        /// Runs the action inside a job, while the job director is busy.
        /// </summary>
        public void WhileBusy(Action action)
        {
            // Preempted, so the action runs while the director counts as busy.
            Host.JobDirector.PreemptJob(new ProbeJob(action));
        }

        /// <summary>
        /// A new start of the plug-in on the same host, as MAPS starts it again.
        /// </summary>
        public PhenomPlugin Restart()
        {
            // The old plug-in lets go of the instrument first, so the new start connects on its
            // own.
            Plugin.MicroscopeManager.SetPhenom(null);
            Plugin = new PhenomPlugin(Host.Services);
            Plugin.StartAsync().Wait();
            return Plugin;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // Polls every 25 ms for up to about 5 s, then asserts once more so that a late success
            // still passes.
            for (var i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(25);
            }
            Assert.True(condition());
        }

        private sealed class LockedStringWriter : StringWriter
        {
            public override string ToString()
            {
                // Locks on the writer itself, the same lock the plug-in takes while writing.
                lock (this)
                {
                    return base.ToString();
                }
            }
        }

        private class ProbeJob : IJob
        {
            private readonly Action action;

            public ProbeJob(Action action) => this.action = action;

            public Guid Guid { get; } = Guid.NewGuid();

            public void Execute(CancellationToken cancellationToken) => action();
        }

        public void Dispose()
        {
            // Releases the instrument before the folder goes, so that nothing stays connected into
            // the next test.
            Plugin.MicroscopeManager.SetPhenom(null);
            Directory.Delete(folder, true);
        }
    }
}
