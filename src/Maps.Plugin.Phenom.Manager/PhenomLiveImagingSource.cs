/*
 * Passes the live frames of a Phenom to the host viewer. Start takes the microscope manager's
 * current Phenom, subscribes to its frames and starts live imaging, and does nothing more when
 * there is none. Stop undoes both on that same instance and clears it, so IsRunning holds only
 * between such a Start and the next Stop.
 */
using System.Drawing;
using Maps.Plugins.Interfaces.Services;
using PhenomWorld.Net;

namespace Maps.Plugin.Phenom.Manager
{
    /// <summary>
    /// The Phenom's live image stream, shown in the host's viewer.
    /// </summary>
    public class PhenomLiveImagingSource
    {
        private readonly PhenomMicroscopeManager microscopeManager;
        private readonly IViewerObjectsService viewerObjectsService;
        /// <summary>
        /// Kept so that Stop acts on the Phenom that was started, even after the manager's Phenom
        /// has changed or become null.
        /// </summary>
        private IPhenom streamingPhenom;

        public PhenomLiveImagingSource(PhenomMicroscopeManager microscopeManager, IViewerObjectsService viewerObjectsService)
        {
            this.microscopeManager = microscopeManager;
            this.viewerObjectsService = viewerObjectsService;
        }

        public bool IsRunning => streamingPhenom != null;

        public void Start()
        {
            streamingPhenom = microscopeManager.Phenom;
            if (streamingPhenom != null)
            {
                streamingPhenom.LiveImageAcquired += Phenom_LiveImageAcquired;
                streamingPhenom.StartLiveImaging();
            }
        }

        public void Stop()
        {
            if (streamingPhenom == null)
            {
                return;
            }
            streamingPhenom.StopLiveImaging();
            streamingPhenom.LiveImageAcquired -= Phenom_LiveImageAcquired;
            streamingPhenom = null;
        }

        private void Phenom_LiveImageAcquired(object sender, Bitmap frame)
        {
            viewerObjectsService.UpdateLiveImage(frame);
        }
    }
}
