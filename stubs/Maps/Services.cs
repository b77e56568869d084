// Stand-in for the MAPS host's services that plug-ins reach through IServiceLocator and MapsServices.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.JobControl;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IDispatcherService
    {
        void BeginInvoke(Action action);
    }

    public interface ISystemLockService
    {
        bool IsLocked { get; }
        event EventHandler IsLockedChanged;
    }

    public interface ILayerLock
    {
        bool IsLocked { get; }
    }

    public class LockChangedEventArgs : EventArgs
    {
        public LockChangedEventArgs(Guid key) => Key = key;

        public Guid Key { get; }
    }

    public interface ILayerLockService
    {
        ILayerLock this[Guid key] { get; }
        event EventHandler<LockChangedEventArgs> LockChanged;
    }

    public interface ISelectionService
    {
        ILayer CurrentLayer { get; }
        IList<ITile> CurrentTiles { get; }
        IEnumerable<ITile> SelectedTiles { get; }
        event EventHandler CurrentLayerChanged;
        event EventHandler SelectedTilesChanged;
    }

    public interface IApplicationService
    {
        IProject CurrentProject { get; }
        event EventHandler CurrentProjectChanged;
    }

    public class ProjectEventArgs : EventArgs
    {
        public ProjectEventArgs(IProject project) => Project = project;

        public IProject Project { get; }
    }

    public interface IProjectManagerService
    {
        IProject CurrentProject { get; }
        event EventHandler<ProjectEventArgs> CurrentProjectPostChanged;
    }

    public interface IConfigurationProvider
    {
        string SettingsFolder { get; }

        string GetTileLayerDataFolder(ITileLayer tileLayer);
    }

    public interface IViewerObjectsService
    {
        IEllipseViewerObject CreateEllipseOnTop(ILayer parentLayer);
        ILabelViewerObject CreateLabelOnTop(ILayer parentLayer);
        void DestroyEllipse(IEllipseViewerObject ellipse);
        void DestroyLabel(ILabelViewerObject label);

        /// <summary>Shows a live frame of the microscope in the viewer.</summary>
        void UpdateLiveImage(Bitmap frame);
    }
}

namespace Maps.Plugins.Interfaces.Services.JobControl
{
    public class JobTimeRemainingEventArgs : EventArgs
    {
        public JobTimeRemainingEventArgs(Guid jobGuid, TimeSpan remainingTime)
        {
            JobGuid = jobGuid;
            RemainingTime = remainingTime;
        }

        public Guid JobGuid { get; }
        public TimeSpan RemainingTime { get; }
    }

    public interface IJobControlTimeEstimationContainerService
    {
        event EventHandler<JobTimeRemainingEventArgs> JobTimeRemainingChanged;

        TimeSpan? GetJobRemainingTime(Guid jobGuid);
        void SetJobRemainingTime(Guid jobGuid, TimeSpan remainingTime);
    }
}

namespace Maps.Plugins.Services
{
    public class DispatcherService : IDispatcherService
    {
        /// <summary>
        /// This stub runs the action at once on the calling thread, before BeginInvoke returns,
        /// unlike WPF's Dispatcher.BeginInvoke, which queues the action to run later on the
        /// dispatcher's thread.
        /// </summary>
        public void BeginInvoke(Action action) => action();
    }

    public class SystemLockService : ISystemLockService
    {
        private bool isLocked;

        public bool IsLocked
        {
            get => isLocked;
            set
            {
                isLocked = value;
                IsLockedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler IsLockedChanged;
    }

    public class LayerLockService : ILayerLockService
    {
        private readonly HashSet<Guid> locked = new HashSet<Guid>();

        public ILayerLock this[Guid key] => new LayerLock(locked.Contains(key));

        public event EventHandler<LockChangedEventArgs> LockChanged;

        public void SetLocked(Guid key, bool isLocked)
        {
            if (isLocked ? locked.Add(key) : locked.Remove(key))
            {
                LockChanged?.Invoke(this, new LockChangedEventArgs(key));
            }
        }

        private class LayerLock : ILayerLock
        {
            public LayerLock(bool isLocked) => IsLocked = isLocked;

            public bool IsLocked { get; }
        }
    }

    public class SelectionService : ISelectionService
    {
        private ILayer currentLayer;
        private IEnumerable<ITile> selectedTiles = new ITile[0];

        public ILayer CurrentLayer
        {
            get => currentLayer;
            set
            {
                currentLayer = value;
                CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The tiles under the viewer's cursor.</summary>
        public IList<ITile> CurrentTiles { get; set; } = new List<ITile>();

        public IEnumerable<ITile> SelectedTiles
        {
            get => selectedTiles;
            set
            {
                selectedTiles = value.ToList();
                SelectedTilesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CurrentLayerChanged;
        public event EventHandler SelectedTilesChanged;
    }

    public class ProjectManagerService : IApplicationService, IProjectManagerService
    {
        private IProject currentProject;

        public IProject CurrentProject
        {
            get => currentProject;
            set
            {
                currentProject = value;
                CurrentProjectChanged?.Invoke(this, EventArgs.Empty);
                CurrentProjectPostChanged?.Invoke(this, new ProjectEventArgs(value));
            }
        }

        public event EventHandler CurrentProjectChanged;
        public event EventHandler<ProjectEventArgs> CurrentProjectPostChanged;
    }

    public class ConfigurationProvider : IConfigurationProvider
    {
        public ConfigurationProvider(string settingsFolder) => SettingsFolder = settingsFolder;

        public string SettingsFolder { get; }

        /// <summary>Each tile layer keeps its data in a folder of its own inside the project folder.</summary>
        public string GetTileLayerDataFolder(ITileLayer tileLayer) =>
            Path.Combine(MapsServices.GetService<IApplicationService>().CurrentProject.Folder, tileLayer.Guid.ToString("N"));
    }

    public class ViewerObjectsService : IViewerObjectsService
    {
        public List<IViewerObject> Objects { get; } = new List<IViewerObject>();

        public Bitmap LiveImage { get; private set; }

        public IEllipseViewerObject CreateEllipseOnTop(ILayer parentLayer) => Add(new EllipseViewerObject());

        public ILabelViewerObject CreateLabelOnTop(ILayer parentLayer) => Add(new LabelViewerObject());

        public void DestroyEllipse(IEllipseViewerObject ellipse) => Objects.Remove(ellipse);

        public void DestroyLabel(ILabelViewerObject label) => Objects.Remove(label);

        public void UpdateLiveImage(Bitmap frame)
        {
            LiveImage?.Dispose();
            LiveImage = frame;
        }

        private T Add<T>(T viewerObject) where T : IViewerObject
        {
            Objects.Add(viewerObject);
            return viewerObject;
        }

        private class EllipseViewerObject : IEllipseViewerObject
        {
            public Rendario.Applications.Perseus.Base.Types.Position Position { get; set; }
            public bool Visible { get; set; }
            public bool StickWithParent { get; set; }
            public Pen Pen { get; set; }
            public double ScreenWidth { get; set; }
            public double ScreenHeight { get; set; }
        }

        private class LabelViewerObject : ILabelViewerObject
        {
            public Rendario.Applications.Perseus.Base.Types.Position Position { get; set; }
            public bool Visible { get; set; }
            public bool StickWithParent { get; set; }
            public Point ScreenDisplacement { get; set; }
            public Font Font { get; set; }
            public Brush Brush { get; set; }
            public string Text { get; set; }
        }
    }

    public class JobTimeEstimationService : IJobControlTimeEstimationContainerService
    {
        private readonly Dictionary<Guid, TimeSpan> remainingTimes = new Dictionary<Guid, TimeSpan>();

        public event EventHandler<JobTimeRemainingEventArgs> JobTimeRemainingChanged;

        public TimeSpan? GetJobRemainingTime(Guid jobGuid) =>
            remainingTimes.TryGetValue(jobGuid, out var time) ? time : (TimeSpan?)null;

        public void SetJobRemainingTime(Guid jobGuid, TimeSpan remainingTime)
        {
            remainingTimes[jobGuid] = remainingTime;
            JobTimeRemainingChanged?.Invoke(this, new JobTimeRemainingEventArgs(jobGuid, remainingTime));
        }
    }
}
