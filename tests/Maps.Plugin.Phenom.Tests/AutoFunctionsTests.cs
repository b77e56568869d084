using System;
using System.Linq;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.ViewModels;
using Maps.Plugins.ViewModels.Messaging;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class AutoFunctionsTests
    {
        [Fact]
        public void AutoFunctionOffersTheDefaultModesTheCustomListsAndANewList()
        {
            using (var fixture = new PluginFixture())
            {
                var parameters = new PhenomAcquisitionParameters();
                parameters.AddAutoFunctionSelectedTileList(new SelectedTileList(Guid.NewGuid(), "Custom List 1"));

                var viewModel = new AutoFunctionViewModel(fixture.Plugin.AutoFunctionsManager.AvailableAutoFunctions.First(), parameters, new EventAggregator());

                Assert.Equal(new[] { "None", "First tile", "Every tile", "Custom List 1", "Custom tile list..." },
                    viewModel.AvailableModeItems.Select(item => item.DisplayName));
                Assert.Equal("None", viewModel.SelectedModeItem.DisplayName);
            }
        }
    }
}
