/*
 * Shows the connected instrument's name, address, software version, type and a state text, and
 * offers to disconnect it. The connected instrument is taken from the microscope manager at
 * construction and again on each connection change. The ConnectedPhenom setter then notifies all
 * display properties, refreshes the state text and re-evaluates the disconnect command.
 * Exclusive-lock and system-lock events are marshalled to the dispatcher to refresh the state text
 * or the command. Disconnect asks for confirmation, clears the manager's instrument, disconnects
 * the instruments manager and raises Closing once.
 */
using Rendario.Applications.Perseus.Base.Interfaces;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using PhenomWorld.Net;
using System;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class PhenomInstrumentViewModel : ViewModelBase, IClosing
    {
        private readonly PhenomMicroscopeManager microscopeManager;
        private readonly PhenomInstrumentsManager toolsManager;
        private readonly PhenomSettings phenomSettings;
        private readonly IDialogService dialogService;
        private readonly IDispatcherService dispatcherService;
        private readonly ISystemLockService systemLockService;

        private IPhenom connectedPhenom;
        public PhenomInstrumentViewModel(
            PhenomMicroscopeManager microscopeManager,
            PhenomInstrumentsManager toolsManager,
            PhenomSettings phenomSettings,
            IServiceLocator serviceFactory)
        {
            this.microscopeManager = microscopeManager;
            this.toolsManager = toolsManager;
            this.phenomSettings = phenomSettings;
            dialogService = serviceFactory.GetService<IDialogService>();
            dispatcherService = serviceFactory.GetService<IDispatcherService>();
            systemLockService = serviceFactory.GetService<ISystemLockService>();

            // This assignment runs before DisconnectCommand is created, so the setter must
            // tolerate a null command.
            ConnectedPhenom = microscopeManager.Phenom;
            // Disconnecting is allowed only when an instrument is connected and either the system
            // lock is off or the manager reports a lock held by an external process.
            DisconnectCommand = new MapsCommand(
                 (_) => Disconnect(),
                 () => ConnectedPhenom != null && (!systemLockService.IsLocked || microscopeManager.IsLockedByExternalProcess),
                 nameof(DisconnectCommand));

            microscopeManager.ConnectionStateChanged += MicroscopeManager_ConnectionStateChanged;
            microscopeManager.ExclusiveLockStateChanged += MicroscopeManager_ExclusiveLockStateChanged;
            systemLockService.IsLockedChanged += SystemLockService_IsLockedChanged;

            UpdateInstrumentState();
        }

        public string InstrumentState
        {
            get { return Get<string>("InstrumentState"); }
            private set { Set(value, "InstrumentState"); }
        }

        /// <summary>
        /// Each display property shows "-" when no instrument is connected; the null-conditional
        /// also skips the VersionInfo access.
        /// </summary>
        public string InstrumentName => ConnectedPhenom?.InstrumentID ?? "-";
        public string InstrumentAddress => ConnectedPhenom?.Address ?? "-";
        public string InstrumentVersion => ConnectedPhenom?.VersionInfo.SoftwareVersion ?? "-";
        public string InstrumentType => ConnectedPhenom?.VersionInfo.InstrumentType ?? "-";

        public MapsCommand DisconnectCommand { get; }

        private void SystemLockService_IsLockedChanged(object sender, EventArgs e)
        {
            dispatcherService.BeginInvoke(() =>
            {
                DisconnectCommand.RaiseCanExecuteChanged();
            });
        }

        private void MicroscopeManager_ConnectionStateChanged(object sender, EventArgs e)
        {
            // Unlike the other handlers, this assigns directly on the thread that raised the
            // event, not through the dispatcher.
            ConnectedPhenom = microscopeManager.Phenom;
        }

        private void MicroscopeManager_ExclusiveLockStateChanged(object sender, ExclusiveAccessStatus e)
        {
            dispatcherService.BeginInvoke(() =>
            {
                UpdateInstrumentState();
            });
        }

        private void UpdateInstrumentState()
        {
            if (ConnectedPhenom != null)
            {
                // For example, an external lock with a LockMessage of X gives "Connected, locked
                // by X".
                InstrumentState = microscopeManager.IsLockedByExternalProcess ? 
                    $"Connected, locked by {microscopeManager.LockMessage}" : "Connected";
            }
            else
            {
                InstrumentState = "Offline";
            }
        }

        private IPhenom ConnectedPhenom
        {
            get => connectedPhenom;
            set
            {
                if (connectedPhenom != value)
                {
                    connectedPhenom = value;
                    OnPropertyChanged(nameof(ConnectedPhenom));
                    OnPropertyChanged(nameof(InstrumentName));
                    OnPropertyChanged(nameof(InstrumentAddress));
                    OnPropertyChanged(nameof(InstrumentType));
                    OnPropertyChanged(nameof(InstrumentVersion));
                    UpdateInstrumentState();
                    // The null-conditional is needed for the assignment made in the constructor,
                    // before DisconnectCommand exists.
                    DisconnectCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        private void Disconnect()
        {
            // Only a Yes answer disconnects; the order matches ContinueOffline in the
            // operational-mode view model.
            if (dialogService.ShowMessage("Disconnecting", "Do you want to disconnect from the connected Phenom?", MessageDialog.ButtonPreset.YesNo) == MessageDialog.Result.Yes)
            {
                microscopeManager.SetPhenom(null);
                toolsManager.Disconnect();
                Close();
            }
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
