/*
 * Adds a menu entry that opens the Phenom instrument dialog. A single PhenomInstrumentViewModel is
 * created with the menu and passed to the dialog service each time, so its event subscriptions and
 * state persist between openings.
 */
using Maps.Plugin.Phenom.Manager;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class PhenomMainMenuViewModel : MenuViewModel
    {
        private readonly PhenomInstrumentViewModel instrumentViewModel;

        public PhenomMainMenuViewModel(
            PhenomMicroscopeManager microscopeManager,
            PhenomInstrumentsManager toolsManager,
            PhenomSettings settings,
            IServiceLocator serviceFactory) : base(serviceFactory)
        {
            // Created once here, not per opening, so every dialog shows the same live instance.
            instrumentViewModel = new PhenomInstrumentViewModel(microscopeManager, toolsManager, settings, serviceFactory);

            OpenPhenomInstrumentCommand = new MapsCommand((_) => OpenPhenomInstrument(), nameof(OpenPhenomInstrumentCommand));
        }

        public MapsCommand OpenPhenomInstrumentCommand { get; }

        private void OpenPhenomInstrument()
        {
            // dialogService is inherited from MenuViewModel.
            dialogService.ShowCustomContentDialog("Phenom instrument", instrumentViewModel);
        }
    }
}
