/*
 * Adapts one PhenomAcquisitionParameters object to the host's EDS parameter interfaces, so all
 * four views of a tile set read and write the same state. Only the enabled flag raises its own
 * change event, and only when the value really changes. Changing the elements of a layer with
 * acquired tiles asks the user first, then stores them and queues a reprocessing job.
 */
using System;
using System.Collections.Generic;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Eds;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;

namespace Maps.Plugin.Phenom.Manager.Eds.Settings
{
    /// <summary>
    /// Whether a tile set acquires EDS data with its images.
    /// </summary>
    public class EdsAcquisitionParameter : IEdsAcquisitionParameter
    {
        private readonly PhenomAcquisitionParameters acquisitionParameters;

        public EdsAcquisitionParameter(PhenomAcquisitionParameters acquisitionParameters)
        {
            this.acquisitionParameters = acquisitionParameters;
        }

        public event EventHandler IsEnabledChanged;

        public bool IsEnabled
        {
            get => acquisitionParameters.EdsEnabled;
            set
            {
                // Comparing first keeps IsEnabledChanged from firing when the setter is given the
                // value already held.
                if (acquisitionParameters.EdsEnabled != value)
                {
                    acquisitionParameters.EdsEnabled = value;
                    IsEnabledChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }

    /// <summary>
    /// The elements a tile set's EDS results are computed for.
    /// </summary>
    public class EdsElements : IEdsElementsParameter
    {
        private readonly PhenomAcquisitionParameters acquisitionParameters;
        private readonly ITileLayer tileLayer;
        private readonly IProcessingJobDirector processingJobDirector;
        private readonly IDialogService dialogService;

        public EdsElements(PhenomAcquisitionParameters acquisitionParameters, ITileLayer tileLayer,
            IProcessingJobDirector processingJobDirector, IDialogService dialogService)
        {
            this.acquisitionParameters = acquisitionParameters;
            this.tileLayer = tileLayer;
            this.processingJobDirector = processingJobDirector;
            this.dialogService = dialogService;
        }

        /// <summary>
        /// Changing the elements of a layer with acquired tiles asks, and on Yes reprocesses its EDS data.
        /// </summary>
        public IReadOnlyList<string> Elements
        {
            get => acquisitionParameters.EdsElements;
            set
            {
                // With no acquired tiles there is no stored EDS data to bring up to date, so the
                // new list is taken without asking.
                if (!tileLayer.HasAcquiredTiles)
                {
                    acquisitionParameters.EdsElements = value;
                    return;
                }

                // On No, or any other answer, the setter returns with the old elements kept and no
                // job queued.
                if (dialogService.ShowMessage("EDS elements",
                        "The tile set has acquired tiles. Do you want to reprocess their EDS data for the new elements?",
                        MessageDialog.ButtonPreset.YesNo, MessageDialog.DialogIcon.Question) == MessageDialog.Result.Yes)
                {
                    // The elements are stored before the job is queued, because the job takes no
                    // elements of its own. It reads them from the layer's cached parameters when
                    // it executes.
                    acquisitionParameters.EdsElements = value;
                    processingJobDirector.QueueJob(new Jobs.TileSetEdsReprocessingJob(tileLayer));
                }
            }
        }
    }

    /// <summary>
    /// Passes the dwell time straight through to the shared parameters, with no range check.
    /// </summary>
    public class EdsDwellTime : IEdsDwellTimeParameter
    {
        private readonly PhenomAcquisitionParameters acquisitionParameters;

        public EdsDwellTime(PhenomAcquisitionParameters acquisitionParameters)
        {
            this.acquisitionParameters = acquisitionParameters;
        }

        public double DwellTime
        {
            get => acquisitionParameters.EdsDwellTime;
            set => acquisitionParameters.EdsDwellTime = value;
        }
    }

    public class EdsResolution : IEdsResolutionParameter
    {
        private readonly PhenomAcquisitionParameters acquisitionParameters;

        public EdsResolution(PhenomAcquisitionParameters acquisitionParameters)
        {
            this.acquisitionParameters = acquisitionParameters;
        }

        /// <summary>
        /// This is a part of the image resolution, which AcquisitionJob multiplies into each image
        /// side; for example, 960 × 0.5 gives 480 EDS columns.
        /// </summary>
        public double RelativeResolution
        {
            get => acquisitionParameters.EdsRelativeResolution;
            set => acquisitionParameters.EdsRelativeResolution = value;
        }
    }
}
