using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Autofunctions;

namespace Maps.Plugin.Phenom.ViewModels
{
    /// <summary>
    /// Represents an item in the auto-function mode selection combobox that represents an
    /// option to create a new custom auto function mode.
    /// </summary>
    /// <seealso cref="Maps.Plugin.Phenom.ViewModels.AfModeSelectionItem" />
    public class AfEllipsisModeSelectionItem : AfModeSelectionItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AfEllipsisModeSelectionItem"/> class.
        /// </summary>
        public AfEllipsisModeSelectionItem()
            : base(AutoFunctionMode.SelectedTiles)
        {
            // Set after the base constructor, replacing the enum-name label it assigned.
            DisplayName = "Custom tile list...";
        }

        /// <summary>
        /// Checks if this instance can serve the required auto function.
        /// If it can, it represents the settings to be used in UI.
        /// </summary>
        /// <param name="autoFunction">The required auto function:</param>
        public override bool CanServe(IAutoFunctionSettings autoFunction)
        {
            // Always false, so stored settings never select this entry, although its SelectedTiles
            // mode would match the base check.
            return false;
        }
    }
}
