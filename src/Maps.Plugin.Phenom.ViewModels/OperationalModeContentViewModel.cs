/*
 * Drives a status panel that tells the user why SEM imaging is unavailable and offers to move the
 * instrument to SEM or to continue offline. SetupControls derives the caption, message, button
 * text, progress and button-enabled state from the microscope manager's current instrument mode
 * and operational mode. It is re-run on the dispatcher whenever either mode changes, and directly
 * around a move. MoveToSem raises the movingToSem flag, which overrides the mode-based display
 * while activation runs, and keeps a cancellation source that ContinueOffline cancels before it
 * disconnects. Closing is raised at most once until the host calls SetClosed.
 */
using Rendario.Applications.Perseus.Base.Interfaces;
using Maps.LoggingService;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using PhenomWorld.Net;
using System;
using System.Threading;
using System.Windows;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class OperationalModeContentViewModel : ViewModelBase, IClosing
    {
        private readonly PhenomMicroscopeManager microscopeManager;
        private readonly PhenomInstrumentsManager toolsManager;

        /// <summary>
        /// Resolved once, from the static service locator, when the view model is constructed; the
        /// field is not readonly.
        /// </summary>
        private IDialogService dialogService = Common.Services.MapsServices.GetService<IDialogService>();
        private readonly IDispatcherService dispatcherService = Common.Services.MapsServices.GetService<IDispatcherService>();

        /// <summary>
        /// Non-null only while MoveToSem is running, so ContinueOffline can cancel an activation in
        /// progress; MoveToSem nulls it again in its finally block.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public MessageDialog.DialogIcon DialogIcon => MessageDialog.DialogIcon.Question;

        private string caption;
        public string Caption
        {
            get { return caption; } 
            private set
            {
                if (caption != value)
                {
                    caption = value;
                    OnPropertyChanged("Caption");
                }
            }
        }

        private string message;
        public string Message
        {
            get { return message; }
            private set
            {
                if (message != value)
                {
                    message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        private string buttonCaption;
        public string ButtonCaption
        {
            get { return buttonCaption; }
            private set
            {
                if (buttonCaption != value)
                {
                    buttonCaption = value;
                    OnPropertyChanged("ButtonCaption");
                }
            }
        }

        private bool movetoSemVisible;
        public bool MovetoSemVisible
        {
            get { return movetoSemVisible; }
            private set
            {
                if (movetoSemVisible != value)
                {
                    movetoSemVisible = value;
                    OnPropertyChanged("MovetoSemVisible");
                }
            }
        }

        private bool progressVisible;
        public bool ProgressVisible
        {
            get { return progressVisible; }
            private set
            {
                if (progressVisible != value)
                {
                    progressVisible = value;
                    OnPropertyChanged("ProgressVisible");
                }
            }
        }

        /// <summary>
        /// Its can-execute test reads the private MoveToSemEnabled flag, which SetupControls sets.
        /// </summary>
        public MapsCommand MoveToSemCommand { get; }
        public MapsCommand ContinueOfflineCommand { get; }

        public OperationalModeContentViewModel(PhenomMicroscopeManager microscopeManager, PhenomInstrumentsManager toolsManager)
        {
            this.microscopeManager = microscopeManager;
            this.toolsManager = toolsManager;

            // The commands must exist before SetupControls runs, because the MoveToSemEnabled
            // setter calls MoveToSemCommand.RaiseCanExecuteChanged and would hit a null command
            // otherwise.
            MoveToSemCommand = new MapsCommand((_) => MoveToSem(), () => MoveToSemEnabled, nameof(MoveToSemCommand));
            ContinueOfflineCommand = new MapsCommand((_) => ContinueOffline(), nameof(ContinueOfflineCommand));
            // Both mode events share one handler, since the display depends on the combination of
            // the two modes.
            microscopeManager.CurrentInstrumentModeChanged += EventHandlerUpdateState;
            microscopeManager.CurrentOperationalModeChanged += EventHandlerUpdateState;
            SetupControls();
        }

        private void EventHandlerUpdateState(object sender, EventArgs e)
        {
            // BeginInvoke queues the refresh on the dispatcher, so the bound properties change on
            // the dispatcher's thread whichever thread raised the event.
            dispatcherService.BeginInvoke(SetupControls);
        }

        /// <summary>
        /// Decides in stages: an active move wins, then a missing or blocking instrument mode ends
        /// the method early, and only the remaining instrument modes reach the operational-mode
        /// switch.
        /// </summary>
        private void SetupControls()
        {
            var instrumentMode = microscopeManager.CurrentInstrumentMode;
            OperationalMode operationalMode = microscopeManager.CurrentOperationalMode;
            // While a move is running the display shows only progress; Message and
            // MovetoSemVisible keep whatever values they last had.
            if (movingToSem)
            {
                if (operationalMode == OperationalMode.Unknown)
                {
                    Caption = "The system is waking up";
                }
                else
                {
                    Caption = "Moving to SEM";
                }
                ButtonCaption = "Move to SEM";
                ProgressVisible = true;
                MoveToSemEnabled = false;
                return;
            }

            // A null instrument mode is treated as no connection, and the move button is hidden.
            if (!instrumentMode.HasValue)
            {
                Caption = "Not connected";
                Message = "Instrument is not connected.";
                ProgressVisible = false;
                MovetoSemVisible = false;
                return;
            }
            else
            {
                switch (instrumentMode)
                {
                    case InstrumentMode.None:
                    case InstrumentMode.TurningOff:
                        Caption = "Instrument is off";
                        Message = "Power on the instrument to continue.";
                        ProgressVisible = false;
                        MovetoSemVisible = false;
                        return;
                    case InstrumentMode.Error:
                        Caption = "Instrument is in an error state";
                        Message = "";
                        ProgressVisible = false;
                        MovetoSemVisible = false;
                        return;
                    case InstrumentMode.Service:
                        Caption = "Instrument is in service mode";
                        Message = "";
                        ProgressVisible = false;
                        MovetoSemVisible = false;
                        return;
                    case InstrumentMode.Standby:
                        Caption = "Instrument is on standby";
                        Message = "Activate the instrument to continue.";
                        ButtonCaption = "Activate and move to SEM";
                        ProgressVisible = false;
                        MovetoSemVisible = true;
                        // The movingToSem branch above has already returned, so movingToSem is
                        // false here and the command is enabled.
                        MoveToSemEnabled = !movingToSem;
                        return;
                    // Any instrument mode not listed above keeps the button visible and lets the
                    // operational mode pick the texts below.
                    default:
                        MovetoSemVisible = true;
                        ProgressVisible = false;
                        break;
                }
            }

            // An operational mode without a case here leaves Caption, Message, ButtonCaption and
            // MoveToSemEnabled as they were.
            switch (operationalMode)
            {
                case OperationalMode.MovingToNavCam:
                    Caption = "Moving to NavCam";
                    Message = "Move to SEM to continue.";
                    ButtonCaption = "Move to SEM";
                    ProgressVisible = true;
                    MoveToSemEnabled = !movingToSem;
                    break;
                // Neither this case nor Unloading assigns Message, so the message from the
                // previous state stays on screen.
                case OperationalMode.MovingToSem:
                    Caption = "Moving to SEM";
                    ButtonCaption = "Move to SEM";
                    ProgressVisible = true;
                    MoveToSemEnabled = false;
                    break;
                case OperationalMode.Unloading:
                    Caption = "Unloading sample";
                    ButtonCaption = "Move to SEM";
                    ProgressVisible = true;
                    MoveToSemEnabled = false;
                    break;
                case OperationalMode.Unknown:
                    Caption = "SEM imaging is not available";
                    Message = "Move to SEM to continue.";
                    ButtonCaption = "Move to SEM";
                    ProgressVisible = false;
                    MoveToSemEnabled = !movingToSem;
                    break;
                case OperationalMode.Unloaded:
                    Caption = "Sample is unloaded";
                    Message = "Close the door and move to SEM to continue.";
                    ButtonCaption = "Close the door and move to SEM";
                    ProgressVisible = false;
                    MoveToSemEnabled = !movingToSem;
                    break;
                case OperationalMode.NavCam:
                    Caption = "Sample is under NavCam";
                    Message = "Move to SEM to continue.";
                    ButtonCaption = "Move to SEM";
                    ProgressVisible = false;
                    MoveToSemEnabled = !movingToSem;
                    break;
            }
        }

        private bool moveToSemEnabled;

        /// <summary>
        /// The setter raises CanExecuteChanged on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        private bool MoveToSemEnabled
        {
            get { return moveToSemEnabled; }
            set
            {
                moveToSemEnabled = value;
                MoveToSemCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Set only by MoveToSem, for the span of one activation; SetupControls checks it first.
        /// </summary>
        private bool movingToSem;

        /// <summary>
        /// Runs one activation and move, showing progress until it ends, whether it succeeds, fails
        /// or is cancelled.
        /// </summary>
        private async void MoveToSem()
        {
            try
            {
                // The using block disposes the token source as soon as the await finishes or
                // throws, before catch runs; the field still refers to it until finally clears it.
                using (cancellationTokenSource = new CancellationTokenSource())
                {
                    movingToSem = true;
                    // Called before the await, so the busy caption and the disabled button show
                    // while activation is running.
                    SetupControls();
                    await microscopeManager.ActivateAndMoveToSemAsync(cancellationTokenSource.Token);
                }
            }
            catch (Exception ex)
            {
                // A failure after ContinueOffline requested cancellation is only logged as a
                // warning; any other failure is logged as an error and reported to the user.
                if (cancellationTokenSource?.IsCancellationRequested == true)
                {
                    Log.Warning(this, $"Exception discarded after the Phenom activation cancel: {ex.Message}\r\n{ex.StackTrace}", ex);
                }
                else
                {
                    Log.Error(this, "Exception while trying to activate the Phenom", ex);
                    // The current Caption, such as "Moving to SEM", becomes the title of the error
                    // dialog.
                    dialogService.ShowMessage(Caption, "It was not possible to activate the connected Phenom.", MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Error);
                }
            }
            finally
            {
                if (cancellationTokenSource?.IsCancellationRequested == true)
                {
                    Log.Info(this, "The Phenom activation cancelled");
                }
                // The flag is cleared before the final SetupControls call, so the display falls
                // back to the modes the manager reports.
                movingToSem = false;
                cancellationTokenSource = null;
                SetupControls();
            }
        }

        private void ContinueOffline()
        {
            // Nothing happens unless the user answers Yes.
            if (dialogService.ShowMessage("Disconnecting", "Do you want to disconnect from the connected Phenom instrument?", MessageDialog.ButtonPreset.YesNo) == MessageDialog.Result.Yes)
            {
                // Cancels only while a move is running; otherwise the field is null and the call
                // is skipped.
                cancellationTokenSource?.Cancel();
                microscopeManager.SetPhenom(null);
                toolsManager.Disconnect();
                Close();
            }
        }

        public event EventHandler Closing;

        /// <summary>
        /// The IsClosing guard raises Closing only once, until SetClosed resets the flag.
        /// </summary>
        private void Close()
        {
            if (!IsClosing)
            {
                IsClosing = true;
                Closing?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Called by the host after it has closed the view, so a later Close can raise Closing
        /// again.
        /// </summary>
        public void SetClosed()
        {
            IsClosing = false;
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
    }
}
