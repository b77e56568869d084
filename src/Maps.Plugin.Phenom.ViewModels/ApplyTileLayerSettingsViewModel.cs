/*
 * Applies a tile layer's acquisition parameters to the microscope while showing a progress dialog.
 * The static entry point creates a private instance, which gets the dialog services, opens the
 * dialog and passes itself as the tracker to ApplyAcquisitionParameters. The manager then calls
 * back UpdatePhase, UpdateDescription, UpdateTimeRemainingToEnableSed and UpdateVacuumState, which
 * write text and progress into the dialog held in a shared field. A cancellation is only logged.
 * Any other exception is logged and reported to the user in a message box.
 */
using Maps.LoggingService;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;
using PhenomWorld.Net;
using System;

namespace Maps.Plugin.Phenom.ViewModels
{
    /// <summary>
    /// View-model managing tile set settings re-application.
    /// </summary>
    public class ApplyTileLayerSettingsViewModel : IApplyParametersTracker, IVacuumStateTracker, ISedStateTracker
    {
        private readonly IDialogFactoryService dialogFactoryService;
        private readonly IDialogService dialogService;
        private IProgressDialogViewModel<IProgressContentViewModel> progressViewModel;
        /// <summary>
        /// The first SED remaining time reported, kept as the baseline for the SED progress
        /// percentage; it is set once per instance.
        /// </summary>
        private double? startRemainingTime;

        /// <summary>
        /// Applies the acquisition parameters to the microscope.
        /// </summary>
        /// <param name="tileLayer">The tile layer.</param>
        /// <param name="acquisitionParameters">The acquisition parameters.</param>
        /// <param name="microscopeManager">The microscope manager.</param>
        /// <param name="serviceFactory">The service factory.</param>
        public static void ApplySettingsToMicroscope(ITileLayer tileLayer, IPhenomAcquisitionParameters acquisitionParameters, IPhenomMicroscopeManager microscopeManager, IServiceLocator serviceFactory)
        {
            // A new instance is created for each application, so the dialog field and the SED
            // baseline never carry over between calls.
            var viewModel = new ApplyTileLayerSettingsViewModel(serviceFactory);
            viewModel.ApplySettingsToMicroscopeInternal(tileLayer, acquisitionParameters, microscopeManager);
        }

        #region Constructors

        private ApplyTileLayerSettingsViewModel(IServiceLocator serviceFactory)
        {
            dialogFactoryService = serviceFactory.GetService<IDialogFactoryService>();
            dialogService = serviceFactory.GetService<IDialogService>();
        }

        private void ApplySettingsToMicroscopeInternal(ITileLayer tileLayer, IPhenomAcquisitionParameters acquisitionParameters, IPhenomMicroscopeManager microscopeManager)
        {
            try
            {
                // The dialog is stored in the field so the tracker callbacks can reach it; the
                // using block disposes it when the apply returns or throws.
                using (progressViewModel = dialogFactoryService.CreateProgressDialog(
                    "Apply settings",
                    "Applying tile set settings to microscope, please wait..."))
                {
                    var cancellationToken = progressViewModel.CancellationToken;
                    progressViewModel.IsCancelVisible = true;
                    // Cancel starts out visible but disabled; UpdatePhase enables it only during
                    // the SED and vacuum phases.
                    progressViewModel.CancelButton.IsEnabled = false;
                    progressViewModel.ShowDialog();
                    microscopeManager.ApplyAcquisitionParameters(
                        tileLayer,
                        acquisitionParameters,
                        this,
                        cancellationToken);
                }
                progressViewModel = null;
            }
            catch (OperationCanceledException)
            {
                // A cancelled apply is only logged; no message is shown to the user.
                Log.Trace(this, "ApplySettingsToMicroscope was canceled.");
            }
            catch (Exception exc)
            {
                Log.Error(this, "Exception caught in ApplySettingsToMicroscope.", exc);
                string message = "It was not possible to apply tile set settings";
                // Only a MapsPhenomException adds its text to the user message; for other
                // exceptions the details go only to the log.
                if (exc is MapsPhenomException mpexc)
                {
                    message += $":\r\n{mpexc.Message}";
                }
                dialogService.ShowMessage("Error", message, Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.Ok, Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Error);
            }
        }

        #endregion

        #region IApplyParametersTracker implementation

        /// <summary>
        /// Sets the dialog text for each known phase; any other phase keeps the previous text, and
        /// the cancel state is still recomputed. The callbacks use the dialog field, so they rely
        /// on being called while ApplyAcquisitionParameters runs.
        /// </summary>
        public void UpdatePhase(ApplyPhase phase)
        {
            switch (phase)
            {
                case ApplyPhase.EnableSed:
                    progressViewModel.Content.Description = "Enabling SED...";
                    break;
                case ApplyPhase.SetVacuum:
                    progressViewModel.Content.Description = "Setting vacuum...";
                    break;
                case ApplyPhase.SetAcquisitionParameters:
                case ApplyPhase.SetScanrate:
                    progressViewModel.Content.Description = "Setting acquisition parameters...";
                    break;
                case ApplyPhase.SetWd:
                    progressViewModel.Content.Description = "Setting WD...";
                    break;
            }

            // During SED enabling and vacuum setting, it is allowed to cancel the operation
            progressViewModel.CancelButton.IsEnabled = phase == ApplyPhase.EnableSed || phase == ApplyPhase.SetVacuum;
        }

        public void UpdateDescription(string description)
        {
            progressViewModel.Content.Description = description;
        }

        #endregion

        #region ISedStateTracker implementation

        public void UpdateTimeRemainingToEnableSed(double timeRemainingSeconds)
        {
            string description = "Enabling SED... ";
            if (!startRemainingTime.HasValue)
            {
                startRemainingTime = timeRemainingSeconds;
            }
            var remainingTimeString = FormatTimeString(timeRemainingSeconds);
            description += $"({remainingTimeString})";
            // Progress is measured against the first value reported. For example, with a start of
            // 60 s and 15 s now: 100 - 15/60*100 = 75 %. The first call gives 0 %, and a baseline
            // of 0 or less gives 100 %.
            double percentage = startRemainingTime.Value > 0 ? 100 - timeRemainingSeconds / startRemainingTime.Value * 100 : 100;
            progressViewModel.Content.Progress = percentage;
            progressViewModel.Content.Description = description;
        }

        #endregion

        #region IVacuumStateTracker implementation

        public void UpdateVacuumState(Vacuum targetVacuum, VacuumChargeReductionState? vacuumState)
        {
            // targetVacuum is shown with its ToString text.
            var description = $"Setting {targetVacuum} vacuum...";
            if (vacuumState != null)
            {
                var state = vacuumState.Value;
                progressViewModel.Content.Progress = state.Progress.Percentage;
                string pressure;
                // The decimal places shrink as the pressure grows: 0.456 shows as "0.46", 3.21 as
                // "3.2" and 42.7 as "43".
                if (state.PressureEstimate < 1)
                {
                    pressure = $"{state.PressureEstimate:0.00}";
                }
                else if (state.PressureEstimate < 10)
                {
                    pressure = $"{state.PressureEstimate:0.0}";
                }
                else
                {
                    pressure = $"{state.PressureEstimate:0}";
                }
                // Once less than 3 s remain, the text shows "stabilizing" instead of a time.
                var remainingTimeString = FormatTimeString(state.Progress.TimeRemaining, "stabilizing");
                description += $" (pressure: {pressure} Pa, {remainingTimeString})";
            }
            progressViewModel.Content.Description = description;
        }

        #endregion
        #region Helpers

        /// <summary>
        /// Turns seconds into a readable remaining-time text. Below 3 s it returns minimalString,
        /// or the "less than 3 s" text when none is given. For example, 45 gives "remaining time:
        /// 45 s", and 125 gives "remaining time: 2 min : 05 s".
        /// </summary>
        private string FormatTimeString(double timeSeconds, string minimalString = null)
        {
            var ts = TimeSpan.FromSeconds(timeSeconds);
            string remainingTimeString = "remaining time: ";
            if (ts.TotalSeconds < 3)
            {
                return minimalString ?? remainingTimeString + " less than 3 s";
            }
            else if (ts.TotalMinutes < 1)
            {
                remainingTimeString += $"{ts.Seconds} s";
            }
            else
            {
                remainingTimeString += $"{(int)ts.TotalMinutes} min : {ts.Seconds:D2} s";
            }
            return remainingTimeString;
        }

        #endregion
    }
}
