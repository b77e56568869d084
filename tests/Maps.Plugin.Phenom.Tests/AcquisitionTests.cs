/*
 * Runs whole tile-set acquisitions through PluginFixture and checks what they leave behind: the
 * panel's countdown of remaining time, the stage position, working distance and contrast at each
 * image, the EDS results file and viewer menu, and the detector and vacuum set on the instrument.
 * Each test adds a tile layer, sets its parameters, attaches PropertyChanged handlers, queues the
 * acquisition job on the host's job director and asserts as soon as QueueJob returns. Every test
 * therefore relies on the job having finished inside that call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Common.Services;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Autofunctions;
using Maps.Plugin.Phenom.Manager.Eds;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces.Services;
using PhenomWorld.Net;
using Rendario.Applications.Perseus.Base.Types;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class AcquisitionTests
    {
        [Fact]
        public void PanelFollowsTheRemainingTimeUntilAllTilesAreAcquired()
        {
            using (var fixture = new PluginFixture())
            {
                // Two by two gives four tiles, so the countdown below starts at four tile times.
                var layer = fixture.AddTileLayer(2, 2);
                var panel = fixture.Plugin.CreateTileSetPanel(layer);
                Assert.Null(panel.EstimatedAcquisitionTime);
                var times = new List<TimeSpan?>();
                // Attached before the job is queued so that every change of the estimate is
                // recorded, the first one included.
                panel.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(panel.EstimatedAcquisitionTime))
                    {
                        times.Add(panel.EstimatedAcquisitionTime);
                    }
                };

                fixture.Host.JobDirector.QueueJob(fixture.Plugin.TileLayerManager.CreateAcquisitionJob(layer));

                // The time of one tile, read after the run; the whole expected sequence is built
                // from it.
                var tile = panel.SingleImageTimeNeeded.Value;
                // One value per remaining tile count, scaled in ticks so the comparison is exact:
                // if a tile took 2 s, the list must be 8, 6, 4, 2 and 0 s, with no value repeated
                // or skipped.
                Assert.Equal(new[] { 4, 3, 2, 1, 0 }.Select(tiles => (TimeSpan?)TimeSpan.FromTicks(tile.Ticks * tiles)), times);
                Assert.True(layer.AllTilesAreAcquired);
                // A fresh panel on the finished layer reports zero, not the null that the
                // unstarted layer showed above.
                Assert.Equal(TimeSpan.Zero, fixture.Plugin.CreateTileSetPanel(layer).EstimatedAcquisitionTime);
            }
        }

        [Fact]
        public void TilesFollowTheOrderTheInterpolatedFocusAndTheAutoFunctionModes()
        {
            using (var fixture = new PluginFixture())
            {
                var layer = fixture.AddTileLayer(2, 2);
                // On this two by two grid, serpentine order is expected to visit [0,0] and [1,0],
                // then come back as [1,1] and [0,1]; the tiles array below checks exactly that.
                layer.TileAcquisitionOrder = TileAcquisitionOrder.Serpentine;
                var parameters = PluginFixture.Parameters(layer);
                var focus = parameters.FocusSettings;
                focus.CurrentFocusStrategy = FocusStrategy.Interpolated;
                // The three points fix a plane of working distance over the stage: 1 mm along X
                // adds 1 mm and 1 mm along Y adds 2 mm, so WD = 4e-3 + x + 2y, and a tile at
                // (0.5e-3, 0.2e-3) m gets 4.9e-3 m.
                focus.InterpolationData.StageLocation1 = At(0, 0);
                focus.InterpolationData.StageLocation2 = At(1e-3, 0);
                focus.InterpolationData.StageLocation3 = At(0, 1e-3);
                focus.InterpolationData.WorkingDistance1 = 4e-3;
                focus.InterpolationData.WorkingDistance2 = 5e-3;
                focus.InterpolationData.WorkingDistance3 = 6e-3;
                var autoFunctions = fixture.Plugin.AutoFunctionsManager.AvailableAutoFunctions.ToList();
                var list = new SelectedTileList(Guid.NewGuid(), "Focus here");
                // Tiles[0,1] comes last in serpentine order, so the first auto-function runs only
                // on the last image.
                list.Tiles.Add(layer.Tiles[0, 1]);
                parameters.AddAutoFunctionSelectedTileList(list);
                parameters.AddAutoFunctionSetting(new AutoFunctionSettings(autoFunctions[0].Guid) { Mode = AutoFunctionMode.SelectedTiles, SelectedTileListGuid = list.Guid });
                // The second auto-function runs on the first tile only; contrast is set to 1
                // beforehand so that a change made by it shows.
                parameters.AddAutoFunctionSetting(new AutoFunctionSettings(autoFunctions[1].Guid) { Mode = AutoFunctionMode.FirstTile });
                fixture.Phenom.Contrast = 1;
                var acquisitions = new List<(double X, double Y, double WD, double Contrast)>();
                fixture.Phenom.PropertyChanged += (sender, e) =>
                {
                    // Each switch into Acquisition mode counts as one image, and stage, working
                    // distance and contrast are sampled at that moment.
                    if (e.PropertyName == nameof(IPhenom.OperationalMode) && fixture.Phenom.OperationalMode == OperationalMode.Acquisition)
                    {
                        acquisitions.Add((fixture.Phenom.StageX, fixture.Phenom.StageY, fixture.Phenom.WD, fixture.Phenom.Contrast));
                    }
                };

                fixture.Host.JobDirector.QueueJob(fixture.Plugin.TileLayerManager.CreateAcquisitionJob(layer));

                var tiles = new[] { layer.Tiles[0, 0], layer.Tiles[1, 0], layer.Tiles[1, 1], layer.Tiles[0, 1] };
                Assert.Equal(tiles.Select(tile => (tile.Position.X.Meters, tile.Position.Y.Meters)), acquisitions.Select(acquisition => (acquisition.X, acquisition.Y)));
                // Only the first three tiles must lie on the plane, to 12 decimal places; the
                // fourth is where the selected-tiles auto-function ran.
                for (var index = 0; index < 3; index++)
                {
                    Assert.Equal(4e-3 + tiles[index].Position.X.Meters + 2 * tiles[index].Position.Y.Meters, acquisitions[index].WD, 12);
                }
                // Expects the auto-function at Tiles[0,1] to have moved the working distance off
                // the plane value, compared to 6 decimal places.
                Assert.NotEqual(4e-3 + tiles[3].Position.X.Meters + 2 * tiles[3].Position.Y.Meters, acquisitions[3].WD, 6);
                // The first-tile auto-function changed the contrast, and every later image kept
                // that one value, so it ran once.
                Assert.NotEqual(1, acquisitions[0].Contrast);
                Assert.Single(acquisitions.Select(acquisition => acquisition.Contrast).Distinct());
            }
        }

        [Fact]
        public void EdsDataOfEachTileIsStoredShownInTheViewerMenuAndReprocessedForNewElements()
        {
            // The fixture's text holds the answers to the questions asked during the test, one per
            // line; the single yes lets the element change at the end go ahead.
            using (var fixture = new PluginFixture("yes\n"))
            {
                var layer = fixture.AddTileLayer(2, 1);
                var parameters = PluginFixture.Parameters(layer);
                // The EDS tab turns EDS off while the licence service refuses, so the parameters are set here
                parameters.EdsEnabled = true;
                parameters.EdsElements = new[] { "Si" };
                parameters.EdsRelativeResolution = 0.5;
                // Tiles[1,0] counts as acquired before the job starts, and the menu check below
                // expects no Phenom directory for it, so only Tiles[0,0] may get EDS data.
                PluginFixture.MarkAcquired(layer.Tiles[1, 0]);

                fixture.Host.JobDirector.QueueJob(fixture.Plugin.TileLayerManager.CreateAcquisitionJob(layer));

                var storage = new PhenomEdsDataStorageService(MapsServices.GetService<IConfigurationProvider>());
                var results = Path.Combine(storage.GetEdsProjectDataFolder(layer.Tiles[0, 0], layer), PhenomEdsDataStorageService.ResultsFile);
                // One element asked for gives exactly one results line, of the form Si=value.
                Assert.StartsWith("Si=", Assert.Single(File.ReadAllLines(results)));
                var menu = fixture.Plugin.ViewerContextMenu;
                fixture.Host.Selection.CurrentLayer = layer;
                fixture.Host.Selection.CurrentTiles = new[] { layer.Tiles[0, 0] };
                Assert.True(menu.IsPhenomDirectoryAvailable);
                fixture.Host.Selection.CurrentTiles = new[] { layer.Tiles[1, 0] };
                Assert.False(menu.IsPhenomDirectoryAvailable);

                // Changing the elements of the acquired layer rewrites the results file from the
                // stored data, one line per new element in the order given.
                fixture.Plugin.CreateEdsTab(layer).ElementSettingsParameterViewModel.Elements = new[] { "Fe", "C" };
                Assert.Equal(new[] { "Fe", "C" }, File.ReadAllLines(results).Select(line => line.Split('=')[0]));
            }
        }

        [Fact]
        public void TileSetsAreAcquiredWithTheirSedAndVacuum()
        {
            using (var fixture = new PluginFixture())
            {
                // The instrument starts at low vacuum; the SED layer, whose vacuum is left at its
                // default, must leave it at high.
                fixture.Phenom.SetVacuumAsync(VacuumLevel.Low, null, default).Wait();
                var sed = fixture.AddTileLayer(1, 1);
                PluginFixture.Parameters(sed).Detector = DetectorMode.SE;
                fixture.Host.JobDirector.QueueJob(fixture.Plugin.TileLayerManager.CreateAcquisitionJob(sed));
                Assert.True(sed.AllTilesAreAcquired);
                Assert.Equal((DetectorType.Sed, VacuumLevel.High), (fixture.Phenom.Detector, fixture.Phenom.Vacuum));

                // The second layer keeps the default detector and asks for medium vacuum, so the
                // instrument must end on the full BSD detector at medium.
                var medium = fixture.AddTileLayer(1, 1);
                PluginFixture.Parameters(medium).Vacuum = Vacuum.Medium;
                fixture.Host.JobDirector.QueueJob(fixture.Plugin.TileLayerManager.CreateAcquisitionJob(medium));
                Assert.True(medium.AllTilesAreAcquired);
                Assert.Equal((DetectorType.BsdFull, VacuumLevel.Medium), (fixture.Phenom.Detector, fixture.Phenom.Vacuum));
            }
        }

        private static Position At(double x, double y) => new Position(Length.FromMeters(x), Length.FromMeters(y));

    }
}
