/*
 * Base for menu view models. It resolves the dialog and selection services from the locator and
 * mirrors the selection service's current layer in CurrentLayer. A change notification is raised
 * whenever the selection moves to a different layer.
 */
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using System;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class MenuViewModel:ViewModelBase
    {
        protected readonly IServiceLocator serviceFactory;
        protected readonly IDialogService dialogService;
        protected readonly ISelectionService selectionService;

        public MenuViewModel(IServiceLocator serviceFactory)
        {
            this.serviceFactory = serviceFactory;
            dialogService = serviceFactory.GetService<IDialogService>();
            selectionService = serviceFactory.GetService<ISelectionService>();
            selectionService.CurrentLayerChanged += selectionService_CurrentLayerChanged;
            CurrentLayer = selectionService.CurrentLayer;
        }

        private void selectionService_CurrentLayerChanged(object sender, EventArgs e)
        {
            CurrentLayer = selectionService.CurrentLayer;
        }

        private ILayer currentLayer;
        public ILayer CurrentLayer
        {
            get { return currentLayer; }
            private set
            {
                // Reference comparison, so re-selecting the same layer raises no notification.
                if (currentLayer != value)
                {
                    currentLayer = value;

                    OnPropertyChanged("CurrentLayer");
                }
            }
        }
    }
}
