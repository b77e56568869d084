/*
 * Adds one NavCam picture to the project as an image layer named NavCam. The sample is moved under
 * the NavCam and imaged, then moved back to SEM even when imaging or adding the layer throws.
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
    /// Moves the sample under the NavCam, adds the NavCam image to the project and moves the sample back to SEM.
    /// </summary>
    public class NavCamJob : IJob
    {
        public Guid Guid { get; } = Guid.NewGuid();

        public void Execute(CancellationToken cancellationToken)
        {
            var microscopeManager = MapsServices.GetService<PhenomMicroscopeManager>();
            var phenom = microscopeManager.Phenom;
            phenom.MoveToNavCamAsync(cancellationToken).GetAwaiter().GetResult();
            try
            {
                using (var image = phenom.NavCamAcquireImage())
                {
                    // The layer is placed at the stage position read after the move, with a width
                    // taken from the NavCam field width in meters.
                    MapsServices.GetService<IApplicationService>().CurrentProject.AddImageLayer("NavCam", image,
                        microscopeManager.CurrentStagePosition.Value, Length.FromMeters(phenom.NavCamFieldWidth));
                }
            }
            finally
            {
                // CancellationToken.None lets the return to SEM run even after the job was
                // cancelled, so the sample is not left under the NavCam.
                phenom.MoveToSemAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
        }
    }
}
