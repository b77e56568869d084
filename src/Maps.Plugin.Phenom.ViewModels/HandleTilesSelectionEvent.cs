/*
 * Immutable message that carries one auto function's settings and the requested tile-selection
 * step, both fixed at construction.
 */
using Maps.Plugin.Phenom.Manager;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class HandleTilesSelectionEvent
    {
        public IAutoFunctionSettings AutoFunction { get; }
        public TilesSelectionRequest Request { get; }

        public HandleTilesSelectionEvent(IAutoFunctionSettings autoFunction, TilesSelectionRequest request)
        {
            AutoFunction = autoFunction;
            Request = request;
        }
    }
}
