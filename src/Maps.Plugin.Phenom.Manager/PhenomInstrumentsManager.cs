using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Maps.LoggingService;
using PhenomWorld.Net;

namespace Maps.Plugin.Phenom.Manager
{
    /// <summary>
    /// Finds the Phenom instruments on the network and connects the microscope manager to one of them.
    /// </summary>
    public class PhenomInstrumentsManager
    {
        private readonly PhenomMicroscopeManager microscopeManager;
        private readonly PhenomSettings settings;

        public PhenomInstrumentsManager(PhenomMicroscopeManager microscopeManager, PhenomSettings settings)
        {
            this.microscopeManager = microscopeManager;
            this.settings = settings;
        }

        public IEnumerable<PhenomInstrument> AvailablePhenoms { get; private set; } = new List<PhenomInstrument>();

        /// <summary>
        /// PhenomWorld.Net connects with a user and a password.
        /// </summary>
        public bool ConnectWithCredentials => true;

        public async Task FindPhenomInstruments()
        {
            var found = await PhenomWorld.Net.Phenom.FindAsync();
            AvailablePhenoms = found
                .Select(id => settings.KnownPhenomInstruments.FirstOrDefault(known => known.InstrumentId == id.InstrumentID && known.Address == id.Address) ??
                              new PhenomInstrument(id.InstrumentID, id.InstrumentID, id.Address, null))
                .ToList();
        }

        public bool IsKnownInstrument(PhenomInstrument phenomInstrument)
        {
            return settings.KnownPhenomInstruments.Contains(phenomInstrument);
        }

        /// <summary>
        /// Connects to the instrument; false when it refuses. The instrument becomes the last one, is remembered
        /// with its user when asked, and becomes the default when reconnecting at start is asked.
        /// </summary>
        public bool ConnectToPhenom(PhenomInstrument phenomInstrument, string user, string password, bool reconnect, bool remember)
        {
            try
            {
                microscopeManager.SetPhenom(PhenomWorld.Net.Phenom.Connect(phenomInstrument.Address, user, password));
            }
            catch (PhenomException exception)
            {
                Log.Error(this, $"Cannot connect to {phenomInstrument}", exception);
                return false;
            }

            var connected = new PhenomInstrument(phenomInstrument.InstrumentId, phenomInstrument.Name, phenomInstrument.Address, user);
            settings.LastPhenomInstrument = connected;
            if (remember)
            {
                settings.AddKnownPhenomInstrument(connected);
            }
            if (reconnect)
            {
                settings.DefaultPhenomInstrument = connected;
            }
            return true;
        }

        public void Disconnect()
        {
            microscopeManager.SetPhenom(null);
        }
    }
}
