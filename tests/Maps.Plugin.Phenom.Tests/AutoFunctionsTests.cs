/*
 * Drives the auto-functions panel of a tile layer through its mode items and custom tile lists
 * while watching the host's current workflow. Choosing the last mode item creates a new custom
 * list, selects it and starts a TileSelectionWorkflow on it; choosing a default mode or switching
 * to another auto-function ends that workflow. Lists are shared by the auto-functions and take the
 * lowest free number. The last test checks that a disposed panel reacts to nothing.
 */
using System.Linq;
using Maps.Common.Services;
using Maps.Plugin.Phenom.Manager.Autofunctions;
using Maps.Plugin.Phenom.ViewModels;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels.Messaging;
using Xunit;

namespace Maps.Plugin.Phenom.Tests
{
    public class AutoFunctionsTests
    {
        [Fact]
        public void NewCustomListIsSelectedAndItsTilesArePickedUntilADefaultModeIsChosen()
        {
            using (var fixture = new PluginFixture())
            {
                var layer = fixture.AddTileLayer();
                var panel = fixture.Plugin.CreateAutoFunctionsPanel(layer);
                // The licence service refuses every licence, so the panel stays read-only
                Assert.False(panel.CanEdit);
                // The panel lists auto focus first, so index 0 below is auto focus.
                Assert.Equal(new[] { "Auto focus", "Auto contrast/brightness" }, panel.ListOfAutoFunctionVMs.Select(vm => vm.DisplayName));

                var autoFocus = panel.CurrentAutofunctionVM = panel.ListOfAutoFunctionVMs[0];
                // The last item is the entry that makes a new list; picking it leaves the new list
                // selected instead of the entry itself.
                autoFocus.SelectedModeItem = autoFocus.AvailableModeItems.Last();

                Assert.Equal("Custom List 1", autoFocus.SelectedModeItem.DisplayName);
                Assert.True(autoFocus.EditTilesVisible);
                var workflow = Assert.IsType<TileSelectionWorkflow>(fixture.Host.Workflows.CurrentWorkflow);
                Assert.Same(layer, workflow.TileLayer);
                Assert.Equal("Auto focus", workflow.Name);
                Assert.Equal("Custom List 1", workflow.TileList.Name);
                // Toggling a tile that is not yet in the list adds it, leaving that one tile.
                workflow.ToggleTile(layer.Tiles[1, 1]);
                Assert.Equal(new[] { layer.Tiles[1, 1] }, workflow.TileList.Tiles);

                // Item 1 is the first-tile mode; leaving the custom list ends the tile selection
                // workflow.
                autoFocus.SelectedModeItem = autoFocus.AvailableModeItems[1];
                Assert.Null(fixture.Host.Workflows.CurrentWorkflow);
                Assert.Equal(AutoFunctionMode.FirstTile, autoFocus.SelectedModeItem.Mode);
            }
        }

        [Fact]
        public void NewListsTakeTheLowestFreeNumberAndTheNameCheckRefusesEmptyAndTakenNames()
        {
            using (var fixture = new PluginFixture())
            {
                var panel = fixture.Plugin.CreateAutoFunctionsPanel(fixture.AddTileLayer());
                var autoFocus = panel.CurrentAutofunctionVM = panel.ListOfAutoFunctionVMs[0];
                // Picked twice, the entry makes two lists, Custom List 1 and then Custom List 2,
                // and the workflow of the second one stays current.
                autoFocus.SelectedModeItem = autoFocus.AvailableModeItems.Last();
                autoFocus.SelectedModeItem = autoFocus.AvailableModeItems.Last();
                var workflow = (TileSelectionWorkflow)fixture.Host.Workflows.CurrentWorkflow;
                Assert.Equal("Custom List 2", workflow.TileList.Name);

                // Rename refuses an empty name and a name another list holds, returning false; a
                // free name is accepted and shows at once in the selected mode item.
                Assert.False(workflow.Rename(""));
                Assert.False(workflow.Rename("Custom List 1"));
                Assert.True(workflow.Rename("Edges"));
                Assert.Equal("Edges", autoFocus.SelectedModeItem.DisplayName);

                // Switching to another auto-function ends the open tile selection.
                var autoContrast = panel.CurrentAutofunctionVM = panel.ListOfAutoFunctionVMs[1];
                Assert.Null(fixture.Host.Workflows.CurrentWorkflow);
                // Renaming Custom List 2 to Edges freed number 2 while number 1 is still taken, so
                // the next list is Custom List 2 again.
                autoContrast.SelectedModeItem = autoContrast.AvailableModeItems.Last();
                Assert.Equal("Custom List 2", autoContrast.SelectedModeItem.DisplayName);
                // The list made under auto contrast also appears for auto focus, after the lists
                // made before it and ahead of the entry that makes new ones; auto focus keeps
                // Edges selected.
                Assert.Equal(new[] { "None", "First tile", "Every tile", "Custom List 1", "Edges", "Custom List 2", "Custom tile list..." },
                    autoFocus.AvailableModeItems.Select(item => item.DisplayName));
                Assert.Equal("Edges", autoFocus.SelectedModeItem.DisplayName);
            }
        }

        [Fact]
        public void AClosedPanelNoLongerFollowsItsLayerTheLocksOrTileSelections()
        {
            using (var fixture = new PluginFixture())
            {
                var layer = fixture.AddTileLayer(1, 1);
                var panel = fixture.Plugin.CreateAutoFunctionsPanel(layer);
                // Disposed before the handler is attached, so any PropertyChanged raised by the
                // steps below would be counted.
                panel.Dispose();
                var changes = 0;
                panel.PropertyChanged += (sender, e) => changes++;

                fixture.Host.LayerLocks.SetLocked(layer.Guid, true);
                PluginFixture.MarkAcquired(layer.Tiles[0, 0]);
                var workflow = fixture.Host.Workflows.StartTileSelectionWorkflow();
                // A finished tile selection is published on the event aggregator; the disposed
                // panel must not end the workflow started just before.
                MapsServices.GetService<IEventAggregator>().PublishOnCurrentThread(new HandleTilesSelectionEvent(null, TilesSelectionRequest.FinishTileSelection));
                Assert.Equal(0, changes);
                Assert.Same(workflow, fixture.Host.Workflows.CurrentWorkflow);
            }
        }
    }
}
