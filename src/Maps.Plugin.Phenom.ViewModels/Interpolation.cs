/*
 * Draws up to three working-distance markers on a viewer layer, one for each stage location set in
 * the focus-interpolation data. Each marker is a white ellipse with a label beside it.
 * ShowWDInterpolation rebuilds every marker whose location is set and removes any marker whose
 * location is missing, so calling it again with new data replaces the earlier markers rather than
 * adding more. HideWDInterpolation and Dispose both destroy every marker still held, using the
 * same viewer-objects service that created it. A field is non-null only while its viewer object
 * exists.
 */
using System;
using System.Drawing;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class Interpolation : IDisposable
    {
        /// <summary>
        /// Creates and destroys every ellipse and label held in the fields below.
        /// </summary>
        private IViewerObjectsService viewerObjectsService;

        /// <summary>
        /// One ellipse per interpolation point, and null means that point is not drawn; indexes 1
        /// to 3 match StageLocation1 to StageLocation3.
        /// </summary>
        private IEllipseViewerObject ellipse_WD1;
        private IEllipseViewerObject ellipse_WD2;
        private IEllipseViewerObject ellipse_WD3;

        /// <summary>
        /// Labels paired with the ellipse of the same index and anchored at the same stage
        /// position.
        /// </summary>
        private ILabelViewerObject label_WD1;
        private ILabelViewerObject label_WD2;
        private ILabelViewerObject label_WD3;

        private Pen WdMarkerPen = Pens.White;
        private Brush WdLabelBrush = Brushes.White;
        /// <summary>
        /// The only style object this class disposes; the pen and brush are shared stock objects
        /// and are left alone.
        /// </summary>
        private Font WdLabelFont = new Font(FontFamily.GenericSerif, 10);
        /// <summary>
        /// Marker width and height, set through the Screen properties. Half of it (10/2 = 5) is the
        /// label's vertical screen displacement, so the label sits at the marker's edge rather than
        /// on its centre.
        /// </summary>
        private const int wdMarkerSize = 10;

        public Interpolation(IViewerObjectsService viewerObjectsService)
        {
            this.viewerObjectsService = viewerObjectsService;
        }

        /// <summary>
        /// Handles the three points independently. A set location replaces any existing ellipse and
        /// label with new ones on parentLayer. A missing location, or null interpolationData,
        /// destroys them and clears the fields. For example, data with only locations 1 and 3 set
        /// leaves two markers and removes marker 2 if it was drawn before.
        /// </summary>
        public void ShowWDInterpolation(IFocusInterpolationData interpolationData, ILayer parentLayer)
        {
            if (interpolationData != null && interpolationData.StageLocation1.HasValue)
            {
                // The old ellipse is destroyed before the field is overwritten; without this step,
                // the previous object would stay in the viewer with no reference left here to
                // destroy it.
                if(ellipse_WD1 != null)
                    viewerObjectsService.DestroyEllipse(ellipse_WD1);
                ellipse_WD1 = viewerObjectsService.CreateEllipseOnTop(parentLayer);
                ellipse_WD1.Position = interpolationData.StageLocation1.Value;
                ellipse_WD1.Pen = WdMarkerPen;
                // Width and height go through the Screen properties, while Position is the stage
                // location from the data.
                ellipse_WD1.ScreenWidth = wdMarkerSize;
                ellipse_WD1.ScreenHeight = wdMarkerSize;
                ellipse_WD1.Visible = true;
                ellipse_WD1.StickWithParent = false;

                if (label_WD1 != null)
                    viewerObjectsService.DestroyLabel(label_WD1);
                label_WD1 = viewerObjectsService.CreateLabelOnTop(parentLayer);
                // Copies the ellipse position so that label and marker share one anchor.
                label_WD1.Position = ellipse_WD1.Position;
                label_WD1.ScreenDisplacement = new Point(0, wdMarkerSize/2);
                label_WD1.Font = WdLabelFont;
                label_WD1.Brush = WdLabelBrush;
                label_WD1.Text = "WD Point 1";
                label_WD1.Visible = true;
                label_WD1.StickWithParent = false;
            }
            else
            {
                // No location for point 1: remove whatever was drawn for it and null both fields,
                // so the next call sees that nothing is there.
                if (ellipse_WD1 != null)
                {
                    viewerObjectsService.DestroyEllipse(ellipse_WD1);
                    ellipse_WD1 = null;
                }
                if (label_WD1 != null)
                {
                    viewerObjectsService.DestroyLabel(label_WD1);
                    label_WD1 = null;
                }
            }
            if (interpolationData != null && interpolationData.StageLocation2.HasValue)
            {
                if (ellipse_WD2 != null)
                    viewerObjectsService.DestroyEllipse(ellipse_WD2);
                ellipse_WD2 = viewerObjectsService.CreateEllipseOnTop(parentLayer);
                ellipse_WD2.Position = interpolationData.StageLocation2.Value;
                ellipse_WD2.Pen = WdMarkerPen;
                ellipse_WD2.ScreenWidth = wdMarkerSize;
                ellipse_WD2.ScreenHeight = wdMarkerSize;
                ellipse_WD2.Visible = true;
                ellipse_WD2.StickWithParent = false;

                if (label_WD2 != null)
                    viewerObjectsService.DestroyLabel(label_WD2);
                label_WD2 = viewerObjectsService.CreateLabelOnTop(parentLayer);
                label_WD2.Position = ellipse_WD2.Position;
                label_WD2.ScreenDisplacement = new Point(0, wdMarkerSize/2);
                label_WD2.Font = WdLabelFont;
                label_WD2.Brush = WdLabelBrush;
                label_WD2.Text = "WD Point 2";
                label_WD2.Visible = true;
                label_WD2.StickWithParent = false;
            }
            else
            {
                if (ellipse_WD2 != null)
                {
                    viewerObjectsService.DestroyEllipse(ellipse_WD2);
                    ellipse_WD2 = null;
                }
                if (label_WD2 != null)
                {
                    viewerObjectsService.DestroyLabel(label_WD2);
                    label_WD2 = null;
                }
            }
            if (interpolationData != null && interpolationData.StageLocation3.HasValue)
            {
                if (ellipse_WD3 != null)
                    viewerObjectsService.DestroyEllipse(ellipse_WD3);
                ellipse_WD3 = viewerObjectsService.CreateEllipseOnTop(parentLayer);
                ellipse_WD3.Position = interpolationData.StageLocation3.Value;
                ellipse_WD3.Pen = WdMarkerPen;
                ellipse_WD3.ScreenWidth = wdMarkerSize;
                ellipse_WD3.ScreenHeight = wdMarkerSize;
                ellipse_WD3.Visible = true;
                ellipse_WD3.StickWithParent = false;

                if (label_WD3 != null)
                    viewerObjectsService.DestroyLabel(label_WD3);
                label_WD3 = viewerObjectsService.CreateLabelOnTop(parentLayer);
                label_WD3.Position = ellipse_WD3.Position;
                label_WD3.ScreenDisplacement = new Point(0, wdMarkerSize/2);
                label_WD3.Font = WdLabelFont;
                label_WD3.Brush = WdLabelBrush;
                label_WD3.Text = "WD Point 3";
                label_WD3.Visible = true;
                label_WD3.StickWithParent = false;
            }
            else
            {
                if (ellipse_WD3 != null)
                {
                    viewerObjectsService.DestroyEllipse(ellipse_WD3);
                    ellipse_WD3 = null;
                }
                if (label_WD3 != null)
                {
                    viewerObjectsService.DestroyLabel(label_WD3);
                    label_WD3 = null;
                }
            }
        }

        /// <summary>
        /// Removes all three markers without needing data. A second call does nothing, because each
        /// field is nulled after its object is destroyed.
        /// </summary>
        public void HideWDInterpolation()
        {
            if (ellipse_WD1 != null)
            {
                viewerObjectsService.DestroyEllipse(ellipse_WD1);
                ellipse_WD1 = null;
            }
            if (label_WD1 != null)
            {
                viewerObjectsService.DestroyLabel(label_WD1);
                label_WD1 = null;
            }

            if (ellipse_WD2 != null)
            {
                viewerObjectsService.DestroyEllipse(ellipse_WD2);
                ellipse_WD2 = null;
            }
            if (label_WD2 != null)
            {
                viewerObjectsService.DestroyLabel(label_WD2);
                label_WD2 = null;
            }

            if (ellipse_WD3 != null)
            {
                viewerObjectsService.DestroyEllipse(ellipse_WD3);
                ellipse_WD3 = null;
            }
            if (label_WD3 != null)
            {
                viewerObjectsService.DestroyLabel(label_WD3);
                label_WD3 = null;
            }
        }

        #region Dispose

		/// <summary>
		/// The disposed flag makes repeated calls do nothing; it is set only after OnDispose has
		/// returned.
		/// </summary>
		public void Dispose()
		{
			if (!disposed)
			{
				// Take yourself off the Finalization queue
				// to prevent finalization code for this object
				// from executing a second time.

				this.OnDispose(true);
				disposed = true;
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// With disposing true, destroys all markers through the service and disposes the label
		/// font. With false, as called from the finalizer, it does nothing, so finalization
		/// releases no viewer objects.
		/// </summary>
		protected virtual void OnDispose(bool disposing)
		{
			if (disposing)
			{
				// Release managed resources
                if (ellipse_WD1 != null)
                {
                    viewerObjectsService.DestroyEllipse(ellipse_WD1);
                    ellipse_WD1 = null;
                }
                if (label_WD1 != null)
                {
                    viewerObjectsService.DestroyLabel(label_WD1);
                    label_WD1 = null;
                }

                if (ellipse_WD2 != null)
                {
                    viewerObjectsService.DestroyEllipse(ellipse_WD2);
                    ellipse_WD2 = null;
                }
                if (label_WD2 != null)
                {
                    viewerObjectsService.DestroyLabel(label_WD2);
                    label_WD2 = null;
                }

                if (ellipse_WD3 != null)
                {
                    viewerObjectsService.DestroyEllipse(ellipse_WD3);
                    ellipse_WD3 = null;
                }
                if (label_WD3 != null)
                {
                    viewerObjectsService.DestroyLabel(label_WD3);
                    label_WD3 = null;
                }

                // WdLabelFont is null from here on, so ShowWDInterpolation should not be called
                // after disposal.
                WdLabelFont.Dispose();
                WdLabelFont = null;
			}
		}

		/// <summary>
		/// Calls OnDispose(false), which releases nothing. It runs only when Dispose was never
		/// called, because Dispose suppresses finalization.
		/// </summary>
		~Interpolation()
		{
			this.OnDispose(false);
        }
	
		bool disposed;
        #endregion Dispose
    }
}
