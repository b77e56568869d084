// Stand-in for the Perseus job director that MAPS runs its jobs with: jobs run on the caller's thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Base
{
    public class JobDirector : IAcquisitionJobDirector, IProcessingJobDirector
    {
        private readonly List<IJob> queuedJobs = new List<IJob>();
        private JobState state;

        public JobState State
        {
            get => state;
            private set
            {
                state = value;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public IJob CurrentJob { get; private set; }

        public event EventHandler StateChanged;
        public event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;
        public event EventHandler QueuedJobsChanged;

        public bool CanPreemptJob() => State != JobState.Busy;

        /// <summary>One job of a kind waits in the queue at a time.</summary>
        public bool CanQueueJob(IJob job) => queuedJobs.All(queued => queued.GetType() != job.GetType());

        public void PreemptJob(IJob job)
        {
            queuedJobs.Insert(0, job);
            RunQueue();
        }

        public void QueueJob(IJob job)
        {
            queuedJobs.Add(job);
            QueuedJobsChanged?.Invoke(this, EventArgs.Empty);
            RunQueue();
        }

        public bool IsLayerInJob<T>(Guid layerGuid, bool current, bool queued, Func<T, bool> predicate) where T : class, IAcquisitionJob =>
            GetJobFromLayer(layerGuid, current, queued, predicate) != null;

        public T GetJobFromLayer<T>(Guid layerGuid, bool current, bool queued, Func<T, bool> predicate) where T : class, IAcquisitionJob =>
            (current ? new[] { CurrentJob } : new IJob[0]).Concat(queued ? queuedJobs : new List<IJob>())
                .OfType<T>()
                .FirstOrDefault(job => job.Contains(layerGuid) && (predicate == null || predicate(job)));

        private void RunQueue()
        {
            while (State == JobState.Idle && queuedJobs.Count > 0)
            {
                var job = queuedJobs[0];
                queuedJobs.RemoveAt(0);
                try
                {
                    CurrentJob = job;
                    CurrentJobChanged?.Invoke(this, new CurrentJobChangedEventArgs(job));
                    State = JobState.Busy;
                    job.Execute(CancellationToken.None);
                }
                finally
                {
                    CurrentJob = null;
                    CurrentJobChanged?.Invoke(this, new CurrentJobChangedEventArgs(null));
                    State = JobState.Idle;
                }
            }
        }
    }
}
