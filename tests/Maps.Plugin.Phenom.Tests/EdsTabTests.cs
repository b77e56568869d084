/*
 * Checks the EDS tab of a tile layer. Without a licence it opens disabled and turns EDS off in the
 * layer's parameters, while its parameter view-models still read and write those parameters. On an
 * acquired layer, new elements are asked about, and a yes starts a reprocessing job that rewrites
 * the stored results.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugin.Phenom.Manager.Eds;
using Maps.Plugin.Phenom.Manager.Jobs.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class EdsTabTests
    {
        [Fact]
        public void TabOpensDisabledUnlicensedAndItsChoicesReachTheLayerParameters()
        {
            using (var fixture = new PluginFixture())
            {
                var layer = fixture.AddTileLayer();
                var parameters = PluginFixture.Parameters(layer);
                // Set before the tab exists, so the assertion below shows that opening the tab
                // turned it off.
                parameters.EdsEnabled = true;
                var tab = fixture.Plugin.CreateEdsTab(layer);

                // The licence service refuses every licence: the tab opens disabled, with EDS acquisition off
                Assert.False(tab.IsLicensed || tab.IsEnabled || tab.EdsAcquisitionEnabled || tab.CanChangeElements);
                Assert.False(parameters.EdsEnabled);

                // Behind that gate, the parameter view-models write the layer's parameters
                tab.EdsAcquisitionParameterViewModel.EdsAcquisitionEnabled = true;
                tab.ElementSettingsParameterViewModel.Elements = new[] { "Fe", "Si" };
                tab.DwellTimeParameterViewModel.DwellTime = 2e-3;
                tab.EdsResolutionParameterViewModel.RelativeResolution = 0.25;
                // Writing through the view-model goes past the disabled tab and turns EDS back on
                // in the parameters.
                Assert.True(parameters.EdsEnabled);

                // A second tab reads elements, dwell time and resolution back from the parameters,
                // yet acquisition is off again, as opening an unlicensed tab switches it off.
                var again = fixture.Plugin.CreateEdsTab(layer);
                Assert.Equal(new[] { "Fe", "Si" }, again.ElementSettingsParameterViewModel.Elements);
                Assert.Equal(2e-3, again.DwellTimeParameterViewModel.DwellTime);
                Assert.Equal(0.25, again.EdsResolutionParameterViewModel.RelativeResolution);
                Assert.False(again.EdsAcquisitionParameterViewModel.EdsAcquisitionEnabled);
            }
        }

        [Fact]
        public void NewElementsOfAnAcquiredLayerAreAskedForAndOnYesItsResultsAreRecomputed()
        {
            // The two answers, in order, go to the two element changes below.
            using (var fixture = new PluginFixture("no\nyes\n"))
            {
                var layer = fixture.AddTileLayer(1, 1);
                var tile = layer.Tiles[0, 0];
                PluginFixture.MarkAcquired(tile);
                var storage = new PhenomEdsDataStorageService(MapsServices.GetService<IConfigurationProvider>());
                // A spectrum for Si is stored first so that the tile has results to reprocess.
                storage.StoreSpectrum(tile, layer, fixture.Phenom.EdsAcquireSpectrum(1e-3, 1000), new[] { "Si" });
                var results = Path.Combine(storage.GetEdsProjectDataFolder(tile, layer), PhenomEdsDataStorageService.ResultsFile);
                var jobs = new List<IJob>();
                // Records every job that the processing director makes current.
                fixture.Host.ProcessingJobDirector.CurrentJobChanged += (sender, e) => jobs.Add(e.CurrentJob);
                var elements = fixture.Plugin.CreateEdsTab(layer).ElementSettingsParameterViewModel;

                // Answered no: no job starts, and the element list is emptied instead of keeping
                // the new elements.
                elements.Elements = new[] { "Fe", "O" };
                Assert.Empty(jobs);
                Assert.Empty(elements.Elements);

                // The same change answered yes starts a reprocessing job for this layer, and its
                // results are already in the file when it is read just after.
                elements.Elements = new[] { "Fe", "O" };
                Assert.True(Assert.IsAssignableFrom<IPhenomTileSetEdsReprocessingJob>(jobs[0]).Contains(layer.Guid));
                var lines = File.ReadAllLines(results);
                // The results file now starts with Fe and O lines, and the O value parses, in
                // invariant culture, to a positive number.
                Assert.Equal(new[] { "Fe=", "O=" }, new[] { lines[0].Substring(0, 3), lines[1].Substring(0, 2) });
                Assert.True(double.Parse(lines[1].Substring(2), CultureInfo.InvariantCulture) > 0);
            }
        }
    }
}
