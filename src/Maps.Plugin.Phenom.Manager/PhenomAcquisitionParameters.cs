/*
 * Holds one set of Phenom acquisition parameters for a tile set, a template or a snapshot. Each
 * value is read and written through ViewModelBase's Get and Set, and changes inside the focus
 * settings are forwarded under a FocusSettings. prefix. Template Use flags sit beside the values.
 * EDS settings, auto-function settings and their selected tile lists are carried along for the
 * acquisition jobs to read. AutoFunctionSettings and SelectedTileList describe when each
 * auto-function runs and on which tiles.
 */
using System;
using System.Collections.Generic;
using Maps.Plugin.Phenom.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugin.Phenom.Manager
{
    /// <summary>
    /// The Phenom acquisition parameters of a tile set, a template or a snapshot.
    /// </summary>
    public class PhenomAcquisitionParameters : ViewModelBase, IPhenomTemplateAcquisitionParamaters
    {
        private readonly List<AutoFunctionSettings> autoFunctionsSettings = new List<AutoFunctionSettings>();

        public PhenomAcquisitionParameters()
        {
            // Defaults are a 960 × 600 scan, 16 frames, HighVoltage 15000, SpotSize 3.3,
            // Brightness 0.5, Contrast 50 and Hfw 100e-6. EDS is off, with 1 ms per EDS pixel at
            // full relative resolution.
            Resolution = new ScanResolution(960, 600);
            FrameCount = 16;
            HighVoltage = 15000;
            SpotSize = 3.3;
            Brightness = 0.5;
            Contrast = 50;
            Hfw = 100e-6;
            // An empty array rather than null, so EDS code can enumerate the elements before any
            // are chosen.
            EdsElements = new string[0];
            EdsDwellTime = 1e-3;
            EdsRelativeResolution = 1;
            // Combined with FocusSettings' own forwarding, a change that FocusInterpolationData
            // reports as WorkingDistance1 arrives here as
            // FocusSettings.InterpolationData.WorkingDistance1, then as
            // FocusSettings.InterpolationData.
            FocusSettings.PropertyChanged += (sender, e) => OnPropertyChanged($"{nameof(FocusSettings)}.{e.PropertyName}");
        }

        public ScanResolution Resolution { get => Get<ScanResolution>(); set => Set(value); }
        public bool Hdr { get => Get<bool>(); set => Set(value); }
        public DetectorMode Detector { get => Get<DetectorMode>(); set => Set(value); }
        public int FrameCount { get => Get<int>(); set => Set(value); }
        public double HighVoltage { get => Get<double>(); set => Set(value); }
        public double SpotSize { get => Get<double>(); set => Set(value); }
        public double Brightness { get => Get<double>(); set => Set(value); }
        public double Contrast { get => Get<double>(); set => Set(value); }
        public Vacuum Vacuum { get => Get<Vacuum>(); set => Set(value); }
        public double Hfw { get => Get<double>(); set => Set(value); }

        /// <summary>
        /// Get-only, so the instance is never replaced and the constructor's handler stays attached
        /// to the object in use.
        /// </summary>
        public IFocusSettings FocusSettings { get; } = new FocusSettings();

        public bool UseFrameCount { get => Get<bool>(); set => Set(value); }
        public bool UseDetector { get => Get<bool>(); set => Set(value); }
        public bool UseHdr { get => Get<bool>(); set => Set(value); }
        public bool UseHighVoltage { get => Get<bool>(); set => Set(value); }
        public bool UseSpotSize { get => Get<bool>(); set => Set(value); }
        public bool UseHfw { get => Get<bool>(); set => Set(value); }
        public bool UseScanResolution { get => Get<bool>(); set => Set(value); }
        public bool UseContrast { get => Get<bool>(); set => Set(value); }
        public bool UseBrightness { get => Get<bool>(); set => Set(value); }
        public bool UseVacuum { get => Get<bool>(); set => Set(value); }

        public bool EdsEnabled { get => Get<bool>(); set => Set(value); }
        public IReadOnlyList<string> EdsElements { get => Get<IReadOnlyList<string>>(); set => Set(value); }

        /// <summary>
        /// Seconds per EDS pixel.
        /// </summary>
        public double EdsDwellTime { get => Get<double>(); set => Set(value); }

        /// <summary>
        /// The EDS map resolution as a part of the image resolution.
        /// </summary>
        public double EdsRelativeResolution { get => Get<double>(); set => Set(value); }

        /// <summary>
        /// This is a read-only view. Settings are added only through AddAutoFunctionSetting, which
        /// raises no change notification.
        /// </summary>
        public IEnumerable<AutoFunctionSettings> AutoFunctionsSettings => autoFunctionsSettings;

        /// <summary>
        /// AcquireTile matches a setting's SelectedTileListGuid against the Guids of the lists held
        /// here.
        /// </summary>
        public IList<ISelectedTileList> AutoFunctionSelectedTileLists { get; } = new List<ISelectedTileList>();

        public void AddAutoFunctionSetting(AutoFunctionSettings autoFunctionSettings)
        {
            autoFunctionsSettings.Add(autoFunctionSettings);
        }

        public void AddAutoFunctionSelectedTileList(SelectedTileList selectedTileList)
        {
            AutoFunctionSelectedTileLists.Add(selectedTileList);
            // Notified by hand, since adding to the list does not go through Set.
            OnPropertyChanged(nameof(AutoFunctionSelectedTileLists));
        }
    }

    public interface IAutoFunctionSettings
    {
        Autofunctions.AutoFunctionMode Mode { get; set; }
        Guid? SelectedTileListGuid { get; set; }
    }

    /// <summary>
    /// How a tile set runs one auto-function.
    /// </summary>
    public class AutoFunctionSettings : IAutoFunctionSettings
    {
        /// <summary>
        /// DefinitionGuid names the AutoFunction in AutoFunctionsManager that this setting runs. It
        /// is fixed, while Mode and the list Guid can change.
        /// </summary>
        public AutoFunctionSettings(Guid definitionGuid)
        {
            DefinitionGuid = definitionGuid;
        }

        public Guid DefinitionGuid { get; }
        public Autofunctions.AutoFunctionMode Mode { get; set; }
        /// <summary>
        /// Read only when Mode is SelectedTiles. A Guid that matches no list in
        /// AutoFunctionSelectedTileLists means the function runs on no tile.
        /// </summary>
        public Guid? SelectedTileListGuid { get; set; }
    }

    /// <summary>
    /// A named list of the tiles that an auto-function runs on.
    /// </summary>
    public class SelectedTileList : ViewModelBase, ISelectedTileList
    {
        public SelectedTileList(Guid guid, string name)
        {
            Guid = guid;
            Name = name;
        }

        public Guid Guid { get; }

        public string Name
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>
        /// AcquireTile tests membership with List.Contains, so a tile is matched by its Equals.
        /// </summary>
        public IList<ITile> Tiles { get; } = new List<ITile>();
    }
}
