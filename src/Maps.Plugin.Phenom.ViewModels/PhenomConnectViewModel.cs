/*
 * Backs the connect dialog by listing the instruments known to the instruments manager and
 * choosing one to connect to. UpdateState clears the list, can rerun discovery, copies the
 * manager's instruments into it and then preselects the saved default instrument, else the last
 * one used if it is still listed, else the first one. Each change of selection resets the error
 * flag and derives the reconnect, remember and user fields from the settings and from whether the
 * manager already knows the instrument. Connect passes these, with the password from the bound
 * PasswordBox, to the manager, and it closes the dialog on success or sets the error flag on
 * failure.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Base.Interfaces;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugins.ViewModels;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class PhenomConnectViewModel : ViewModelBase, IClosing
    {
        private readonly PhenomInstrumentsManager phenomInstrumentsManager;
        private readonly PhenomSettings phenomSettings;

        public ObservableCollection<PhenomInstrument> AvailablePhenoms { get; } = new ObservableCollection<PhenomInstrument>();

        /// <summary>
        /// Set returns true only when the value actually changes, so the derived fields are
        /// recomputed only on a real change of selection.
        /// </summary>
        public PhenomInstrument SelectedPhenom
        {
            get => Get<PhenomInstrument>("SelectedPhenom");
            set
            {
                if (Set(value, "SelectedPhenom"))
                {
                    var isKnown = phenomInstrumentsManager.IsKnownInstrument(value);

                    ConnectionErrorOccured = false;
                    // For example, selecting the instrument saved as the default ticks reconnect;
                    // selecting any other one, or null, clears it.
                    RecconnectRequested = value != null && phenomSettings.DefaultPhenomInstrument == value;
                    RememberRequested = isKnown;
                    // The remember box can be changed only for an instrument the manager does not
                    // know yet; for a known one it stays checked and locked.
                    RememberRequestedEnabled = value != null && !isKnown;
                    User = isKnown ? value.User : null;

                    ConnectCommand.RaiseCanExecuteChanged();
                    OnPropertyChanged("CredentialsVisible");
                }
            }
        }

        public bool ConnectionErrorOccured
        {
            get => Get<bool>("ConnectionErrorOccured");
            private set => Set(value, "ConnectionErrorOccured");
        }

        public string User
        {
            get => Get<string>("User");
            set 
            {
                if (Set(value, "User"))
                {
                    ConnectCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool RecconnectRequested
        {
            get => Get<bool>("RecconnectRequested");
            set => Set(value, "RecconnectRequested");
        }

        public bool RememberRequested
        {
            get => Get<bool>("RememberRequested");
            set => Set(value, "RememberRequested");
        }

        public bool RememberRequestedEnabled
        {
            get => Get<bool>("RememberRequestedEnabled");
            set => Set(value, "RememberRequestedEnabled");
        }

        /// <summary>
        /// Read from the manager on each get; the SelectedPhenom setter raises its change
        /// notification.
        /// </summary>
        public bool CredentialsVisible => phenomInstrumentsManager.ConnectWithCredentials;

        public bool IsKnownInstrument(PhenomInstrument phenom)
        {
            return phenomInstrumentsManager.IsKnownInstrument(phenom);
        }

        private bool isClosing;

        public bool IsClosing
        {
            get { return isClosing; }
            private set
            {
                if (isClosing != value)
                {
                    isClosing = value;
                    OnPropertyChanged("IsClosing");
                }
            }
        }

        public MapsCommand ConnectCommand { get; }
        public MapsCommand DisconnectCommand { get; }
        public MapsCommand RefreshCommand { get; }

        /// <summary>
        /// Cleared while discovery runs, so Refresh cannot start a second search in the meantime.
        /// </summary>
        private bool RefreshEnabled
        {
            get { return Get<bool>("RefreshEnabled"); }
            set
            {
                if (Set(value, "RefreshEnabled"))
                {
                    RefreshCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public PhenomConnectViewModel(PhenomInstrumentsManager phenomInstrumentsManager, PhenomSettings phenomSettings)
        {
            this.phenomInstrumentsManager = phenomInstrumentsManager;
            this.phenomSettings = phenomSettings;

            RefreshCommand = new MapsCommand((_) => RefreshPhenomInstruments(), () => RefreshEnabled, "RefreshCommand");
            DisconnectCommand = new MapsCommand((_) => Disconnect(), "DisconnectCommand");
            ConnectCommand = new MapsCommand(
                (param) => Connect(param), 
                () => SelectedPhenom != null, 
                "ConnectCommand");

            // With refresh false, UpdateState never awaits, so Initialize finishes before the next
            // statement runs and SelectedPhenom is already chosen for the check below.
            Initialize();

            RefreshEnabled = true;

            // Set the control to show the user that something went wrong in the display instrument connection
            if (phenomSettings.DefaultPhenomInstrument != null && SelectedPhenom == phenomSettings.DefaultPhenomInstrument)
            {
                ConnectionErrorOccured = true;
            }
        }

        private async void Initialize()
        {
            await UpdateState();
        }

        private void Connect(object parameter)
        {
            ConnectionErrorOccured = false;
            // The password comes from the PasswordBox passed as the command parameter; a true
            // result closes the dialog, false shows the error state.
            if (phenomInstrumentsManager.ConnectToPhenom(SelectedPhenom, User, (parameter as PasswordBox).Password, RecconnectRequested, RememberRequested))
            {
                Close();
            }
            else
            {
                ConnectionErrorOccured = true;
            }
        }

        private void Disconnect()
        {
             phenomInstrumentsManager.Disconnect();
        }

        private async void RefreshPhenomInstruments()
        {
            await UpdateState(true);
        }

        /// <summary>
        /// Rebuilds the list and the selection; with refresh true it first reruns discovery on the
        /// manager.
        /// </summary>
        private async Task UpdateState(bool refresh = false)
        {
            ConnectionErrorOccured = false;
            // Clearing the selection first makes the later assignment a real change, so the setter
            // recomputes the derived fields even if the same instrument is chosen again.
            SelectedPhenom = null;

            AvailablePhenoms.Clear();

            if (refresh)
            {
                try
                {
                    // The finally block turns Refresh back on even if discovery throws.
                    RefreshEnabled = false;

                    await phenomInstrumentsManager.FindPhenomInstruments();
                }
                finally
                {
                    RefreshEnabled = true;
                }
            }

            foreach (var phenom in phenomInstrumentsManager.AvailablePhenoms)
            {
                AvailablePhenoms.Add(phenom);
            }

            // The default instrument is selected without checking whether it is in the list; the
            // last instrument is used only if it is listed.
            if (phenomSettings.DefaultPhenomInstrument != null)
            {
                SelectedPhenom = phenomSettings.DefaultPhenomInstrument;
            }
            else if (AvailablePhenoms.Contains(phenomSettings.LastPhenomInstrument))
            {
                SelectedPhenom = phenomSettings.LastPhenomInstrument;
            }
            else
            {
                SelectedPhenom = AvailablePhenoms.FirstOrDefault();
            }
        }

        public event EventHandler Closing;

        private void Close()
        {
            if (!IsClosing)
            {
                IsClosing = true;
                Closing?.Invoke(this, EventArgs.Empty);
            }
        }

        public void SetClosed()
        {
            IsClosing = false;
        }
    }
}
