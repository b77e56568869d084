/*
 * Defines the auto-functions a tile can run before it is acquired, and the modes that choose when
 * one runs. Each AutoFunction wraps a delegate that is handed the microscope manager, and
 * AutoFunctionsManager lists the two that exist, keyed by fixed Guids that
 * AutoFunctionSettings.DefinitionGuid refers to.
 */
using System;
using System.Collections.Generic;

namespace Maps.Plugin.Phenom.Manager.Autofunctions
{
    /// <summary>
    /// SelectedTiles runs the function only on tiles in the list named by the setting's
    /// SelectedTileListGuid. None matches no branch in PreviewTilesJob.AcquireTile, so it never
    /// runs.
    /// </summary>
    public enum AutoFunctionMode
    {
        None,
        FirstTile,
        EveryTile,
        SelectedTiles,
    }

    /// <summary>
    /// An auto-function the Phenom runs before acquiring a tile.
    /// </summary>
    public class AutoFunction
    {
        private readonly Action<PhenomMicroscopeManager> run;

        public AutoFunction(Guid guid, string displayName, Action<PhenomMicroscopeManager> run)
        {
            Guid = guid;
            DisplayName = displayName;
            this.run = run;
        }

        public Guid Guid { get; }

        public string DisplayName { get; }

        public void Run(PhenomMicroscopeManager microscopeManager)
        {
            run(microscopeManager);
        }
    }

    public class AutoFunctionsManager
    {
        /// <summary>
        /// These Guids must stay fixed, because settings find their function by them. AcquireTile's
        /// First throws when none matches.
        /// </summary>
        public IEnumerable<AutoFunction> AvailableAutoFunctions { get; } = new[]
        {
            new AutoFunction(new Guid("0b7e5d52-3c1a-4f3e-8f0e-7d7c3f6a1b01"), "Auto focus", manager => manager.RunAutoFocus()),
            new AutoFunction(new Guid("0b7e5d52-3c1a-4f3e-8f0e-7d7c3f6a1b02"), "Auto contrast/brightness", manager => manager.RunAutoContrastBrightess()),
        };
    }
}
