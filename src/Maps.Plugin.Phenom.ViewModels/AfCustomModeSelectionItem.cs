using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Autofunctions;
using Maps.Plugins.Interfaces;
using System;
using System.ComponentModel;

namespace Maps.Plugin.Phenom.ViewModels
{
    /// <summary>
    /// Represents a custom mode item in the "auto function" combobox.
    /// </summary>
    /// <seealso cref="Maps.Plugin.Phenom.ViewModels.AfModeSelectionItem" />
    /// <seealso cref="System.IDisposable" />
    public class AfCustomModeSelectionItem : AfModeSelectionItem, IDisposable
    {
        private bool disposedValue;

        /// <summary>
        /// Gets the custom tile list this item holds.
        /// </summary>
        public ISelectedTileList SelectedTileList { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AfCustomModeSelectionItem"/> class.
        /// </summary>
        /// <param name="tileList">The custom tile list.</param>
        public AfCustomModeSelectionItem(ISelectedTileList tileList)
            : base(AutoFunctionMode.SelectedTiles)
        {
            DisplayName = tileList.Name;
            SelectedTileList = tileList;
            // This subscription keeps a reference to the item from the tile list; it is removed in
            // OnDispose, so call Dispose when the item is dropped.
            SelectedTileList.PropertyChanged += SelectedTileList_PropertyChanged;
        }

        private void SelectedTileList_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // DisplayName is a plain property with no change notification, so rename notifications
            // are raised by hand here.
            if (e.PropertyName == nameof(ISelectedTileList.Name))
            {
                DisplayName = SelectedTileList.Name;
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        /// <summary>
        /// Checks if this instance can serve the required auto function.
        /// If it can, it represents the settings to be used in UI.
        /// </summary>
        /// <param name="autoFunction">The required auto function.</param>
        public override bool CanServe(IAutoFunctionSettings autoFunction)
        {
            // Mode alone is not enough because every custom item shares SelectedTiles; the list
            // Guid picks the one matching item.
            return autoFunction.Mode == AutoFunctionMode.SelectedTiles && SelectedTileList.Guid == autoFunction.SelectedTileListGuid;
        }

        protected override void OnDispose(bool disposing)
        {
            // Only an explicit dispose unsubscribes, once; the finalizer passes false and leaves
            // the event alone.
            if (disposing && !disposedValue)
            {
                SelectedTileList.PropertyChanged -= SelectedTileList_PropertyChanged;
                disposedValue = true;
            }

            base.OnDispose(disposing);
        }

        ~AfCustomModeSelectionItem()
        {
            OnDispose(false);
        }
    }
}
