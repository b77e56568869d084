// Stand-in for the MAPS workflow service and its tile selection workflow, where the user picks tiles into a list.
using System;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface ITileSelectionWorkflow
    {
        void StartTileSelection(ITileLayer tileLayer, string name, ISelectedTileList tileList, Func<string, bool> isNameValid);
    }

    public interface IWorkflowService
    {
        object CurrentWorkflow { get; }
        bool CanStartWorkflow { get; }

        ITileSelectionWorkflow StartTileSelectionWorkflow();
        void EndWorkflow(bool apply);
    }
}

namespace Maps.Plugins.Services
{
    public class WorkflowService : IWorkflowService
    {
        public object CurrentWorkflow { get; private set; }

        public bool CanStartWorkflow => CurrentWorkflow == null;

        public ITileSelectionWorkflow StartTileSelectionWorkflow() => (ITileSelectionWorkflow)(CurrentWorkflow = new TileSelectionWorkflow());

        public void EndWorkflow(bool apply) => CurrentWorkflow = null;
    }

    public class TileSelectionWorkflow : ITileSelectionWorkflow
    {
        private Func<string, bool> isNameValid;

        public ITileLayer TileLayer { get; private set; }
        public string Name { get; private set; }
        public ISelectedTileList TileList { get; private set; }

        public void StartTileSelection(ITileLayer tileLayer, string name, ISelectedTileList tileList, Func<string, bool> isNameValid)
        {
            TileLayer = tileLayer;
            Name = name;
            TileList = tileList;
            this.isNameValid = isNameValid;
        }

        /// <summary>The user clicks a tile: it joins the list, or leaves it.</summary>
        public void ToggleTile(ITile tile)
        {
            if (!TileList.Tiles.Remove(tile))
            {
                TileList.Tiles.Add(tile);
            }
        }

        /// <summary>The user renames the list; a name the plug-in refuses is not taken.</summary>
        public bool Rename(string name)
        {
            if (!isNameValid(name))
            {
                return false;
            }
            TileList.Name = name;
            return true;
        }
    }
}
