/*
 * Shows or closes blocking dialogs when the microscope's operational mode changes or a different
 * project is loaded. DEStage and Acquisition modes close any open dialog. For other modes, if the
 * microscope is connected and a project is open, it shows a progress dialog while a NavCamJob
 * runs, and otherwise a modal message dialog around OperationalModeContentViewModel. Creating and
 * closing dialogs is queued to the dispatcher. The two dialog fields are touched only inside those
 * queued actions, which keeps at most one of each dialog open.
 */
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Jobs;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;
using PhenomWorld.Net;
using System;
using System.Windows.Threading;
using LogManager = Maps.LoggingService.LogManager;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class MicroscopeStateViewModel
    {
        private readonly PhenomMicroscopeManager microscopeManager;
        private readonly PhenomInstrumentsManager phenomToolsManager;
        /// <summary>
        /// Resolved from the static service registry when the object is constructed, unlike
        /// jobDirector, which is passed in.
        /// </summary>
        private readonly IDialogFactoryService dialogService = MapsServices.GetService<IDialogFactoryService>();
        private readonly IDispatcherService dispatcherService = MapsServices.GetService<IDispatcherService>();
        private readonly IProjectManagerService projectManagerService = MapsServices.GetService<IProjectManagerService>();
        private readonly IJobDirector jobDirector;
        private IProgressDialogViewModel<IProgressContentViewModel> workingDialog = null;
        private IDialogViewModel msgDialog = null;
        /// <summary>
        /// One content instance, reused for every message dialog shown.
        /// </summary>
        private readonly OperationalModeContentViewModel dialogContentViewModel;
        /// <summary>
        /// Serialises HandleOperationalMode calls from the two event handlers. The dialog work
        /// itself is queued, so the lock orders when actions are queued, not when they run.
        /// </summary>
        private readonly object lockObject = new object();

        public MicroscopeStateViewModel(PhenomMicroscopeManager microscopeManager, PhenomInstrumentsManager toolsManager, IJobDirector jobDirector)
        {
            this.microscopeManager = microscopeManager;
            this.phenomToolsManager = toolsManager;
            this.jobDirector = jobDirector;

            dialogContentViewModel = new OperationalModeContentViewModel(microscopeManager, phenomToolsManager);

            microscopeManager.CurrentOperationalModeChanged += MicroscopeManager_CurrentOperationalModeChanged;
            // A project change re-runs the mode check, so a dialog can appear for the mode the
            // microscope is already in.
            projectManagerService.CurrentProjectPostChanged += ProjectManagerService_CurrentProjectPostChanged;
        }
        private void ProjectManagerService_CurrentProjectPostChanged(object sender, ProjectEventArgs e)
        {
            HandleOperationalMode();
        }

        private void MicroscopeManager_CurrentOperationalModeChanged(object sender, EventArgs e)
        {
            HandleOperationalMode();
        }

        private void HandleOperationalMode()
        {
            lock (lockObject)
            {
                // Nothing is shown or closed while disconnected, so any dialog already open stays
                // open.
                if (!microscopeManager.IsConnected)
                {
                    return;
                }

                var mode = microscopeManager.CurrentOperationalMode;

                switch (mode)
                {
                    // These two modes close both dialogs; every other mode goes on to
                    // ShowOperationMode.
                    case OperationalMode.DEStage:
                    case OperationalMode.Acquisition:
                        CloseMsgDialog();
                        CloseWorkingDialog();
                        return;
                }
                ShowOperationMode(mode);
            }
        }

        private void ShowOperationMode(OperationalMode operationalMode)
        {
            if (!IsProjectLoaded())
            {
                return;
            }

            // During a NavCamJob the mode change is shown as progress with a caption; any other
            // job, or none, gets the message dialog.
            if (WorkingOnly())
            {
                ShowWorkingDialog(operationalMode);
                return;
            }

            ShowMsgDialog();
        }
        /// <summary>
        /// This logic was implemented so the system doesn't get stuck on the dialog
        /// if the user changes the active project to an empty one
        /// </summary>
        /// <returns></returns>
        private bool IsProjectLoaded()
        {
            return projectManagerService.CurrentProject != null;
        }

        private bool WorkingOnly()
        {
            return jobDirector.CurrentJob is NavCamJob;
        }

        private void ShowWorkingDialog(OperationalMode mode)
        {
            dispatcherService.BeginInvoke(() =>
            {
                // The first call creates and shows the dialog; later calls only replace its
                // caption. For example, MoveToNavCam followed by MoveToSem changes the text from
                // "Moving to NavCam" to "Moving to SEM" in the same dialog.
                if (workingDialog == null)
                {
                    workingDialog = dialogService.CreateProgressDialog("Operational mode changing", CreateDialogCaption(mode));
                    // Cancel is hidden and progress stays at 0, so the dialog only reports the
                    // mode until CloseWorkingDialog runs.
                    workingDialog.IsCancelVisible = false;
                    workingDialog.Content.Progress = 0;
                    workingDialog.ShowDialog();
                    return;
                }

                workingDialog.Content.Caption = CreateDialogCaption(mode);
            });
        }

        private string CreateDialogCaption(OperationalMode mode)
        {
            switch (mode)
            {
                case OperationalMode.Acquisition:
                    return "Acquiring image";
                case OperationalMode.MoveToNavCam:
                    return "Moving to NavCam";
                case OperationalMode.Unloading:
                    return "Unloading sample";
                case OperationalMode.MoveToSem:
                    return "Moving to SEM";
                default:
                    // Modes without a listed caption get an empty caption.
                    return "";
            }
        }

        private void ShowMsgDialog()
        {
            dispatcherService.BeginInvoke(() =>
            {
                if (msgDialog == null)
                {
                    // Content of the message dialog
                    msgDialog = new CustomContentDialogViewModel<OperationalModeContentViewModel>(
                        "Phenom instrument",
                        dialogContentViewModel
                    );
                    msgDialog.IsModal = true;
                    // Modal but not synchronous, and the user cannot close it; CloseMsgDialog is
                    // what removes it.
                    msgDialog.IsSynchronous = false;
                    msgDialog.AllowClosing = false;
                    msgDialog.ShowDialog();
                }
            });
        }

        private void CloseMsgDialog()
        {
            dispatcherService.BeginInvoke(() =>
            {
                if (msgDialog != null)
                {
                    msgDialog.Close();
                    // Clearing the field lets the next ShowMsgDialog create a new dialog.
                    msgDialog = null;
                }
            });
        }
        private void CloseWorkingDialog()
        {
            dispatcherService.BeginInvoke(() =>
            {
                if (workingDialog != null)
                {
                    workingDialog.Close();
                    // Clearing the field lets a later ShowWorkingDialog create a new progress
                    // dialog instead of only updating a closed one.
                    workingDialog = null;
                }
            });
        }
    }
}
