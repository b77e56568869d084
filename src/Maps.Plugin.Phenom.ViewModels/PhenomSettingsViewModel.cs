/*
 * Presents the Phenom startup and instrument settings for editing by mirroring a PhenomSettings
 * object into bindable properties, and writes the startup choice back when applied. Changes on the
 * settings object arrive through its PropertyChanged handler. That handler rebuilds the instrument
 * list, recomputes the three startup options and picks the selected instrument, then clears the
 * dirty flag so a refresh does not count as a user edit. User edits to the bound properties set
 * IsDirty, which raises AreSettingsChanged; Apply copies the choice back and clears the flag
 * again.
 */
using Maps.Plugin.Phenom.Manager;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class PhenomSettingsViewModel : ViewModelBase, ISettings
    {
        private readonly PhenomSettings phenomSettings;
        private readonly IDialogService dialogService;

        public PhenomSettingsViewModel(PhenomSettings phenomSettings, IDialogService dialogService)
        {
            this.phenomSettings = phenomSettings;
            this.dialogService = dialogService;
            // The command passes its parameter straight to DeleteInstrument and can always
            // execute.
            DeleteCommand = new MapsCommand(param => DeleteInstrument(param), () => true, nameof(DeleteCommand), false);
            KnownPhenomInstruments = new ObservableCollection<PhenomInstrument>();
            // The list and startup options are filled from the settings before the handler is
            // subscribed, so the initial state matches the settings and ends with IsDirty false.
            UpdateInstruments();
            phenomSettings.PropertyChanged += PhenomSettings_PropertyChanged;
        }

        public MapsCommand DeleteCommand { get; }

        public ObservableCollection<PhenomInstrument> KnownPhenomInstruments { get; private set; }

        /// <summary>
        /// These setters OR the result of Set into IsDirty, so one change keeps the view model
        /// dirty until UpdateSelectedInstrument, Apply or ImportSettings clears it.
        /// </summary>
        public bool StartOffline
        {
            get => Get<bool>();
            set => IsDirty |= Set(value);
        }

        public bool StartWithMicroscope
        {
            get => Get<bool>();
            set => IsDirty |= Set(value);
        }

        public bool StartNormally
        {
            get => Get<bool>();
            set => IsDirty |= Set(value);
        }

        /// <summary>
        /// This property only controls whether the microscope option can be chosen, so it does not
        /// mark the settings dirty.
        /// </summary>
        public bool StartWithMicroscopeEnabled
        {
            get => Get<bool>();
            set => Set(value);
        }

        public PhenomInstrument SelectedInstrument
        {
            get => Get<PhenomInstrument>();
            set => IsDirty |= Set(value);
        }

        /// <summary>
        /// Asks for confirmation and removes the instrument from the settings only on Yes. When the
        /// settings then raise KnownPhenomInstruments, the handler below rebuilds the visible list.
        /// </summary>
        private void DeleteInstrument(object instrument)
        {
            var phenomInstrument = instrument as PhenomInstrument;

            var result = dialogService.ShowMessage(
                "Remove Phenom",
                $"Do you want to remove '{phenomInstrument}'?",
                MessageDialog.ButtonPreset.YesNo,
                MessageDialog.DialogIcon.Question);

            if (result != MessageDialog.Result.Yes)
            {
                return;
            }

            phenomSettings.RemoveKnownPhenomInstrument(phenomInstrument);
        }

        private void PhenomSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(PhenomSettings.StartOffline):
                    UpdateStartupOptions();
                    return;
                case nameof(PhenomSettings.DefaultPhenomInstrument):
                    UpdateSelectedInstrument();
                    return;
                case nameof(PhenomSettings.KnownPhenomInstruments):
                    UpdateInstruments();
                    return;
            }
        }

        private void UpdateInstruments()
        {
            KnownPhenomInstruments.Clear();
            foreach (var phenomInstrument in phenomSettings.KnownPhenomInstruments)
            {
                KnownPhenomInstruments.Add(phenomInstrument);
            }

            UpdateStartupOptions();
        }

        /// <summary>
        /// Example: not offline, two known instruments and no default gives StartWithMicroscope
        /// false, StartWithMicroscopeEnabled true and StartNormally true. Starting offline always
        /// turns the microscope option off.
        /// </summary>
        private void UpdateStartupOptions()
        {
            StartOffline = phenomSettings.StartOffline;

            if (phenomSettings.StartOffline)
            {
                StartWithMicroscope = false;
            }
            else if (!phenomSettings.KnownPhenomInstruments.Any())
            {
                StartWithMicroscope = false;
            }
            else
            {
                StartWithMicroscope = phenomSettings.DefaultPhenomInstrument != null;
            }

            StartWithMicroscopeEnabled = phenomSettings.KnownPhenomInstruments.Any();
            StartNormally = !StartWithMicroscope && !StartOffline;
            UpdateSelectedInstrument();
        }

        private void UpdateSelectedInstrument()
        {
            // Falls back from the default instrument to the last used one, then to the first known
            // one, and finally to a blank placeholder, so SelectedInstrument is never null.
            SelectedInstrument = phenomSettings.DefaultPhenomInstrument ?? phenomSettings.LastPhenomInstrument ?? phenomSettings.KnownPhenomInstruments.FirstOrDefault() ??
                                 new PhenomInstrument(null, "", null, null);
            // Every refresh path ends here, which undoes the dirty marks set by the property
            // setters above.
            IsDirty = false;
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Detaching the handler stops the settings object from calling into, and keeping
                // alive, a disposed view model.
                phenomSettings.PropertyChanged -= PhenomSettings_PropertyChanged;
            }

            base.OnDispose(disposing);
        }

        public ApplySettingsResult Apply()
        {
            // The selected instrument is stored as the default only when starting with the
            // microscope; otherwise the default is cleared. StartNormally is not written because
            // it follows from the other two options.
            phenomSettings.DefaultPhenomInstrument = StartWithMicroscope
                ? SelectedInstrument
                : null;
            phenomSettings.StartOffline = StartOffline;
            IsDirty = false;
            return ApplySettingsResult.Success;
        }

        public void ImportSettings()
        {
            IsDirty = false;
        }

        public void RefreshSettings()
        {
            UpdateInstruments();
            UpdateStartupOptions();
        }

        public bool IsValid { get; } = true;

        public bool IsDirty
        {
            get => Get<bool>();
            private set
            {
                if (Set(value))
                {
                    OnAreSettingsChanged();
                }
            }
        }

        public event EventHandler AreSettingsChanged;

        private void OnAreSettingsChanged()
        {
            AreSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
