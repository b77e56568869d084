// Stand-in for the MAPS host application's own setup: it creates and registers its services, opens projects
// and simulates the Phenom instruments that a setting names. The example and the tests share it.
using System.IO;
using Maps.Common;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.LoggingService;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.JobControl;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services;
using Maps.Plugins.Services.Layers;
using Maps.Plugins.ViewModels.Messaging;
using Maps.Plugins.Views;
using PhenomWorld.Net;
using Rendario.Applications.Perseus.Base;

namespace Maps
{
    public class MapsHost
    {
        private readonly string folder;

        /// <param name="folder">The host's folder: its settings and projects go there.</param>
        /// <param name="instruments">The simulated Phenom instruments: "id=address[,user,password]", separated by ';'.</param>
        /// <param name="output">Where dialogs print.</param>
        /// <param name="answers">Where dialogs read Yes/No answers.</param>
        public MapsHost(string folder, string instruments, TextWriter output, TextReader answers)
        {
            this.folder = folder;
            MapsServices.Clear();
            Phenom.Simulate(instruments);
            Dialogs = new DialogService(output, answers);
            MapsServices.Register(Dialogs);
            MapsServices.Register<IDialogService>(Dialogs);
            MapsServices.Register<IDialogFactoryService>(Dialogs);
            MapsServices.Register<IJobDirector>(JobDirector);
            MapsServices.Register<IAcquisitionJobDirector>(JobDirector);
            MapsServices.Register<IProcessingJobDirector>(ProcessingJobDirector);
            MapsServices.Register<IApplicationService>(Projects);
            MapsServices.Register<IProjectManagerService>(Projects);
            MapsServices.Register<IConfigurationProvider>(new ConfigurationProvider(Path.Combine(folder, "Settings")));
            MapsServices.Register<IDispatcherService>(new DispatcherService());
            MapsServices.Register<ISelectionService>(Selection);
            MapsServices.Register<ISystemLockService>(SystemLock);
            MapsServices.Register<ILayerLockService>(LayerLocks);
            MapsServices.Register<IViewerObjectsService>(Viewer);
            MapsServices.Register<IWorkflowService>(Workflows);
            MapsServices.Register<IJobControlTimeEstimationContainerService>(JobTimes);
            MapsServices.Register<IEventAggregator>(new EventAggregator());
            MapsServices.Register<ILicenseService>(new LicenseService());
            MapsServices.Register<IMixedLoggingService>(new MixedLoggingService());
        }

        public ServiceLocator Services { get; } = new ServiceLocator();
        public DialogService Dialogs { get; }
        public JobDirector JobDirector { get; } = new JobDirector();
        public JobDirector ProcessingJobDirector { get; } = new JobDirector();
        public ProjectManagerService Projects { get; } = new ProjectManagerService();
        public SelectionService Selection { get; } = new SelectionService();
        public SystemLockService SystemLock { get; } = new SystemLockService();
        public LayerLockService LayerLocks { get; } = new LayerLockService();
        public ViewerObjectsService Viewer { get; } = new ViewerObjectsService();
        public WorkflowService Workflows { get; } = new WorkflowService();
        public JobTimeEstimationService JobTimes { get; } = new JobTimeEstimationService();

        public Project OpenProject(string name)
        {
            var project = new Project(Path.Combine(folder, name));
            Projects.CurrentProject = project;
            return project;
        }
    }
}
