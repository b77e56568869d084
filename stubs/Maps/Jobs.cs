// Stand-in for the MAPS job model: jobs, the job directors that run them and their events.
using System;
using System.Threading;

namespace Maps.Common.PerseusBase
{
    public enum JobState
    {
        Idle,
        Busy,
        Paused,
    }

    public interface IJob
    {
        Guid Guid { get; }

        void Execute(CancellationToken cancellationToken);
    }

    /// <summary>A job that works on tile layers.</summary>
    public interface IAcquisitionJob : IJob
    {
        bool Contains(Guid layerGuid);
    }

    public class CurrentJobChangedEventArgs : EventArgs
    {
        public CurrentJobChangedEventArgs(IJob currentJob) => CurrentJob = currentJob;

        public IJob CurrentJob { get; }
    }

    public interface IJobDirector
    {
        JobState State { get; }
        IJob CurrentJob { get; }

        event EventHandler StateChanged;
        event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;
        event EventHandler QueuedJobsChanged;

        bool CanPreemptJob();
        bool CanQueueJob(IJob job);

        /// <summary>Runs the job before any queued one.</summary>
        void PreemptJob(IJob job);

        /// <summary>Runs the job after the jobs already queued.</summary>
        void QueueJob(IJob job);

        bool IsLayerInJob<T>(Guid layerGuid, bool current, bool queued, Func<T, bool> predicate) where T : class, IAcquisitionJob;

        T GetJobFromLayer<T>(Guid layerGuid, bool current, bool queued, Func<T, bool> predicate) where T : class, IAcquisitionJob;
    }

    public interface IAcquisitionJobDirector : IJobDirector
    {
    }

    public interface IProcessingJobDirector : IJobDirector
    {
    }
}
