using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Autofunctions;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Maps.Plugin.Phenom.ViewModels
{
    /// <summary>
    /// View-model responsible for showing Phenom auto-functions.
    /// </summary>
    public class AutoFunctionViewModel : ViewModelBase
    {
        private readonly PhenomAcquisitionParameters acquisitionParameters;
        private readonly AutoFunctionSettings autoFunctionSettings;
        private readonly IEventAggregator eventAggregator;

        /// <summary>
        /// Gets the display name of the auto-function.
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// Gets the GUID of the selected tile list, if any.
        /// </summary>
        public Guid? SelectedTilesListGuid => autoFunctionSettings.SelectedTileListGuid;

        /// <summary>
        /// Gets the custom auto-function selected tile lists from acquisition parameters.
        /// </summary>
        public IList<ISelectedTileList> AutoFunctionSelectedTileLists => acquisitionParameters.AutoFunctionSelectedTileLists;

        /// <summary>
        /// The list of combobox items to appear in the UI.
        /// </summary>
        public ObservableCollection<AfModeSelectionItem> AvailableModeItems { get; private set; }

        /// <summary>
        /// Gets or sets the selected mode item.
        /// </summary>
        public AfModeSelectionItem SelectedModeItem
        {
            // Derived, not stored: the first item whose CanServe accepts the current settings, so
            // item order decides when several accept.
            get { return AvailableModeItems.FirstOrDefault(modeItem => modeItem.CanServe(autoFunctionSettings)); }
            set
            {
                // A null assignment, including the one from PopulateModes when no item serves,
                // changes nothing and raises no notification.
                if (value != null)
                {
                    // The ellipsis item is never stored; it creates a new list, and the getter
                    // then reports whichever item serves the new settings.
                    if (value is AfEllipsisModeSelectionItem)
                    {
                        CreateAndSetNewTileList();
                    }
                    else if (value is AfCustomModeSelectionItem customModeItem)
                    {
                        autoFunctionSettings.Mode = value.Mode;
                        autoFunctionSettings.SelectedTileListGuid = customModeItem.SelectedTileList.Guid;
                        // A custom list refreshes the tile selection, while the default modes
                        // below finish any selection in progress.
                        HandleTilesSelection(TilesSelectionRequest.RefreshTileSelection);
                    }
                    else // Default mode items
                    {
                        autoFunctionSettings.Mode = value.Mode;
                        autoFunctionSettings.SelectedTileListGuid = null;
                        HandleTilesSelection(TilesSelectionRequest.FinishTileSelection);
                    }
                    OnPropertyChanged(nameof(SelectedModeItem));
                    OnPropertyChanged(nameof(EditTilesVisible));
                }
            }
        }
        
        /// <summary>
        /// Select tiles command.
        /// </summary>
        public MapsCommand SelectTilesCommand { get; }
        
        /// <summary>
        /// Gets a value indicating whether [edit tiles visible].
        /// </summary>
        public bool EditTilesVisible => autoFunctionSettings.Mode == AutoFunctionMode.SelectedTiles;

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoFunctionViewModel" /> class.
        /// </summary>
        /// <param name="autoFunctionDefinition">The auto function definition.</param>
        /// <param name="acquisitionParameters">The acquisition parameters.</param>
        /// <param name="eventAggregator">The event aggregator.</param>
        public AutoFunctionViewModel(AutoFunction autoFunctionDefinition, PhenomAcquisitionParameters acquisitionParameters, IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;
            this.acquisitionParameters = acquisitionParameters;
            DisplayName = autoFunctionDefinition.DisplayName;
            AvailableModeItems = new ObservableCollection<AfModeSelectionItem>();
            SelectTilesCommand = new MapsCommand(_ => HandleTilesSelection(TilesSelectionRequest.StartTilesSelection), nameof(SelectTilesCommand), false);
            // Each auto function has one of its settings
            autoFunctionSettings = acquisitionParameters.AutoFunctionsSettings.FirstOrDefault(af => af.DefinitionGuid == autoFunctionDefinition.Guid);
            // Created and added on first use, so later view-models for the same definition find
            // and share these settings.
            if (autoFunctionSettings == null)
            {
                autoFunctionSettings = new AutoFunctionSettings(autoFunctionDefinition.Guid);
                acquisitionParameters.AddAutoFunctionSetting(autoFunctionSettings);
            }
            PopulateModes();
            // Subscribed after the first PopulateModes; OnDispose unsubscribes it.
            acquisitionParameters.PropertyChanged += AcquisitionParameters_PropertyChanged;
        }


        #region Private methods

        private void PopulateModes()
        {
            // Old items are disposed before the list is rebuilt.
            ClearModeItems();
            AvailableModeItems.Add(new AfModeSelectionItem(AutoFunctionMode.None));
            AvailableModeItems.Add(new AfModeSelectionItem(AutoFunctionMode.FirstTile));
            AvailableModeItems.Add(new AfModeSelectionItem(AutoFunctionMode.EveryTile));
            foreach (var tileList in AutoFunctionSelectedTileLists)
            {
                AvailableModeItems.Add(new AfCustomModeSelectionItem(tileList));
            }
            // Order is None, FirstTile, EveryTile, one item per custom list, then the ellipsis
            // last.
            AvailableModeItems.Add(new AfEllipsisModeSelectionItem());
            // Going through the setter writes the matching mode back to the settings and publishes
            // a tile-selection event.
            SelectedModeItem = AvailableModeItems.FirstOrDefault(item => item.CanServe(autoFunctionSettings));
            // Raised here as well because the setter stays silent when no item serves.
            OnPropertyChanged(nameof(SelectedModeItem));
        }

        private void CreateAndSetNewTileList()
        {
            var listName = CreateUniqueName("Custom List");
            var newGuid = Guid.NewGuid();
            var selectedTileList = new SelectedTileList(newGuid, listName);
            acquisitionParameters.AddAutoFunctionSelectedTileList(selectedTileList);
            // Must be set after adding a tile list
            autoFunctionSettings.Mode = AutoFunctionMode.SelectedTiles;
            autoFunctionSettings.SelectedTileListGuid = newGuid;
            HandleTilesSelection(TilesSelectionRequest.StartTilesSelection);
        }

        private string CreateUniqueName(string baseName)
        {
            // Extract only ints from the rest of the list names, sort them to search for missing ints
            var numbers = GetNumbers(AutoFunctionSelectedTileLists.Where(item => item.Name.StartsWith(baseName)).Select(item => item.Name.Substring(baseName.Length))).ToList();
            numbers.Sort();
            int i = 1;
            // Picks the lowest unused number from 1: with 1, 2 and 4 taken, the new name is
            // "Custom List 3".
            for (; numbers.Contains(i); i++)
            {
            }
            return $"{baseName} {i}";
        }

        private void HandleTilesSelection(TilesSelectionRequest request)
        {
            // The event carries the settings object itself, so handlers act on the same instance
            // this view-model edits.
            eventAggregator.PublishOnCurrentThread(new HandleTilesSelectionEvent(autoFunctionSettings, request));
        }

        private void ClearModeItems()
        {
            foreach (var mode in AvailableModeItems.Where(mode => mode != null))
            {
                mode.Dispose();
            }
            AvailableModeItems.Clear();
        }

        #endregion

        #region Event Handlers

        private void AcquisitionParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to the tile lists rebuild the mode items.
            if (e.PropertyName == nameof(PhenomAcquisitionParameters.AutoFunctionSelectedTileLists))
            {
                OnPropertyChanged(nameof(AutoFunctionSelectedTileLists));
                PopulateModes();
            }
        }

        #endregion


        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                acquisitionParameters.PropertyChanged -= AcquisitionParameters_PropertyChanged;
                ClearModeItems();
            }
            base.OnDispose(disposing);
        }

        /// <summary>
        /// Extracts all valid integers from the specified <paramref name="values" />.
        /// </summary>
        /// <param name="values">The values to extract numbers from.</param>
        /// <returns>All integers that were found in the list.</returns>
        private static IEnumerable<int> GetNumbers(IEnumerable<string> values)
        {
            foreach (var value in values)
            {
                if (int.TryParse(value, out int resultCandidate))
                {
                    yield return resultCandidate;
                }
            }
        }
    }
}
