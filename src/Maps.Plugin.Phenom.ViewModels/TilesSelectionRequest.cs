/*
 * Three tile selection request steps: start, refresh and finish.
 */
namespace Maps.Plugin.Phenom.ViewModels
{
    public enum TilesSelectionRequest
    {
        StartTilesSelection = 0,
        RefreshTileSelection = 1,
        FinishTileSelection = 2,
    }
}
