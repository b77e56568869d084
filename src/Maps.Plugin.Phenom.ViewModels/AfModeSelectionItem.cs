using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Autofunctions;
using Maps.Plugins.ViewModels;

namespace Maps.Plugin.Phenom.ViewModels
{
    /// <summary>
    /// Represents an item in the auto-function mode selection combobox.
    /// </summary>
    public class AfModeSelectionItem : ViewModelBase
    {
        /// <summary>
        /// The text to display in the combobox.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Represents the auto-function mode.
        /// </summary>
        public AutoFunctionMode Mode { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AfModeSelectionItem"/> class.
        /// </summary>
        /// <param name="mode">The mode that this item represents.</param>
        public AfModeSelectionItem(AutoFunctionMode mode)
        {
            // The three known modes get fixed labels; any other mode shows its enum name, e.g.
            // "SelectedTiles", unless a subclass constructor overwrites DisplayName afterwards.
            switch (mode)
            {
                case AutoFunctionMode.None:
                    DisplayName = "None";
                    break;
                case AutoFunctionMode.FirstTile:
                    DisplayName = "First tile";
                    break;
                case AutoFunctionMode.EveryTile:
                    DisplayName = "Every tile";
                    break;
                default:
                    DisplayName = mode.ToString();
                    break;
            }
            Mode = mode;
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Controls that render items through ToString show the label.
            return DisplayName;
        }

        /// <summary>
        /// Checks if this instance can serve the required auto function.
        /// If it can, it represents the settings to be used in UI.
        /// </summary>
        /// <param name="autoFunction">The required auto function:</param>
        public virtual bool CanServe(IAutoFunctionSettings autoFunction)
        {
            // Compares mode only; subclasses sharing one mode must narrow this so a single item
            // matches.
            return Mode == autoFunction.Mode;
        }
    }
}
