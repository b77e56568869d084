/*
 * Backs a toolbar with three commands: take a snapshot, import a NavCam image, and start or stop
 * live imaging. Snapshot and NavCam each create a job and hand it to the job director with
 * PreemptJob. They are enabled only while the system is ready and the director reports it can
 * queue that kind of job. Connection, operational-mode, system-lock and job-director events all
 * funnel into one handler. That handler posts UpdateState to the dispatcher, which re-raises
 * CanExecuteChanged so the predicates are read again.
 */
using System;

using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Jobs;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Views;

using Microsoft.CSharp;

using PhenomWorld.Net;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class ToolbarViewModel : ViewModelBase
    {
        private readonly PhenomMicroscopeManager microscopeManager;
        private readonly PhenomLiveImagingSource liveImagingSource;
        private readonly IJobDirector jobDirector;
        private readonly IDialogService dialogService;
        private readonly IDispatcherService dispatcherService;
        private readonly ISystemLockService systemLockService;
        private readonly IApplicationService applicationService;


        /// <summary>
        /// The microscope manager may be null, in which case its events are skipped. The services
        /// obtained from the locator are used without null checks.
        /// </summary>
        public ToolbarViewModel(PhenomMicroscopeManager microscopeManager, PhenomLiveImagingSource liveImagingSource, IServiceLocator services)
        {
            this.microscopeManager = microscopeManager;
            this.liveImagingSource = liveImagingSource;
            jobDirector = services.GetService<IJobDirector>();
            dialogService = services.GetService<IDialogService>();
            dispatcherService = services.GetService<IDispatcherService>();
            systemLockService = services.GetService<ISystemLockService>();
            applicationService = services.GetService<IApplicationService>();


            SnapshotCommand = new MapsCommand((_) => Snapshot(), () => IsSnapshotEnabled, nameof(SnapshotCommand), false);
            ImportNavCamCommand = new MapsCommand((_) => ImportNavCam(), () => IsImportNavCamEnabled, nameof(ImportNavCamCommand), false);
            // Live imaging can always be toggled, whatever the system state.
            ToggleLiveImagingCommand = new MapsCommand((_) => ToggleLiveImaging(), () => true, nameof(ToggleLiveImagingCommand), false);

            // Events
            if (microscopeManager != null)
            {
                microscopeManager.IsConnectedChanged += EventHandlerUpdateState;
                microscopeManager.CurrentOperationalModeChanged += EventHandlerUpdateState;
            }
            systemLockService.IsLockedChanged += EventHandlerUpdateState;
            jobDirector.StateChanged += EventHandlerUpdateState;
            jobDirector.QueuedJobsChanged += EventHandlerUpdateState;
            // Events

            // Force update
            UpdateState();
        }

        /// <summary>
        /// Requires a connection, no system lock, an idle job director that can preempt, and an
        /// open project.
        /// </summary>
        private bool IsSystemReady => microscopeManager?.IsConnected == true
                        && !systemLockService.IsLocked
                        && jobDirector.State == JobState.Idle
                        && jobDirector.CanPreemptJob()
                        && applicationService.CurrentProject != null;

        /// <summary>
        /// A new SnapshotJob is created only to ask CanQueueJob. Snapshots also require SEM
        /// operational mode.
        /// </summary>
        private bool IsSnapshotEnabled => IsSystemReady
                                        && jobDirector.CanQueueJob(new SnapshotJob())
                                        && microscopeManager.CurrentOperationalMode == OperationalMode.SEM;

        private bool IsImportNavCamEnabled => IsSystemReady
                                        && jobDirector.CanQueueJob(new NavCamJob());

        /// <summary>
        /// Only raises CanExecuteChanged. The enabled state itself is recomputed when the commands
        /// query their predicates.
        /// </summary>
        private void UpdateState()
        {
            SnapshotCommand.RaiseCanExecuteChanged();
            ImportNavCamCommand.RaiseCanExecuteChanged();
        }

        private void EventHandlerUpdateState(object sender, EventArgs e)
        {
            dispatcherService.BeginInvoke(UpdateState);
        }

        /// <summary>
        /// The job gets freshly constructed acquisition parameters. Any exception is logged and
        /// shown to the user instead of propagating.
        /// </summary>
        private void Snapshot()
        {
            try
            {
                var job = new SnapshotJob()
                {
                    AcquisitionParameters = new PhenomAcquisitionParameters()
                };
                jobDirector.PreemptJob(job);
            }
            catch (Exception e)
            {
                Log.Error(this, "Error Grabbing Snapshot", e);
                dialogService.ShowUnexpectedError("Cannot grab snapshot:", e, true);
            }
        }

        /// <summary>
        /// Follows the same pattern as Snapshot, but the job is created without parameters.
        /// </summary>
        private void ImportNavCam()
        {
            try
            {
                var job = new NavCamJob();
                jobDirector.PreemptJob(job);
            }
            catch (Exception e)
            {
                Log.Error(this, "Error Importing NavCam", e);
                dialogService.ShowUnexpectedError("Cannot import a NavCam image:", e, true);
            }
        }

        /// <summary>
        /// Does nothing when there is no live imaging source. Otherwise it flips between Start and
        /// Stop based on IsRunning.
        /// </summary>
        private void ToggleLiveImaging()
        {
            if (liveImagingSource != null)
            {
                if (liveImagingSource.IsRunning)
                    liveImagingSource.Stop();
                else
                    liveImagingSource.Start();
            }
        }

        public MapsCommand SnapshotCommand { get; }
        public MapsCommand ImportNavCamCommand { get; }

        public MapsCommand ToggleLiveImagingCommand { get; }
    }
}
