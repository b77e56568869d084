/*
 * Acquires one SEM image and adds it to the current project as an image layer named Snapshot. Both
 * inputs are optional: without StagePosition the stage stays put, and without
 * AcquisitionParameters the microscope keeps its present settings.
 */
using System;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugin.Phenom.Manager.Jobs
{
    /// <summary>
    /// Acquires one image and adds it to the project as an image layer.
    /// </summary>
    public class SnapshotJob : IJob
    {
        public Guid Guid { get; } = Guid.NewGuid();

        public PhenomAcquisitionParameters AcquisitionParameters { get; set; }

        public Position? StagePosition { get; set; }

        public void Execute(CancellationToken cancellationToken)
        {
            var microscopeManager = MapsServices.GetService<PhenomMicroscopeManager>();
            var phenom = microscopeManager.Phenom;
            if (StagePosition.HasValue)
            {
                phenom.MoveTo(StagePosition.Value.X.Meters, StagePosition.Value.Y.Meters);
            }
            if (AcquisitionParameters != null)
            {
                // Unlike the tile jobs, this path uses SetAcquisitionParameters and SetScanrate
                // rather than ApplyAcquisitionParameters. The cancellation token is never
                // consulted here.
                microscopeManager.SetAcquisitionParameters(AcquisitionParameters);
                microscopeManager.SetScanrate(AcquisitionParameters);
            }

            using (var image = phenom.SemAcquireImage())
            {
                // The layer is placed at the stage position read after any move, with a width
                // taken from the current field width.
                MapsServices.GetService<IApplicationService>().CurrentProject.AddImageLayer("Snapshot", image,
                    microscopeManager.CurrentStagePosition.Value, Length.FromMeters(phenom.FieldWidth));
            }
        }
    }
}
