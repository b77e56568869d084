// Stand-in for the MAPS plug-in SDK's EDS parameters: the contracts a plug-in's EDS settings fulfil and the
// view-models of the host's EDS tab that edit them.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Eds;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;

namespace Maps.Plugins.Interfaces.Eds
{
    public interface IEdsAcquisitionParameter
    {
        bool IsEnabled { get; set; }
        event EventHandler IsEnabledChanged;
    }

    public interface IEdsElementsParameter
    {
        /// <summary>The element symbols; a plug-in may refuse a change.</summary>
        IReadOnlyList<string> Elements { get; set; }
    }

    public interface IEdsDwellTimeParameter
    {
        /// <summary>Seconds per pixel.</summary>
        double DwellTime { get; set; }
    }

    public interface IEdsResolutionParameter
    {
        /// <summary>The EDS map resolution as a part of the image resolution.</summary>
        double RelativeResolution { get; set; }
    }
}

namespace Maps.Plugins.ViewModels.EdsAcquisitionsParameters
{
    public class EdsPerformEdsAcquisitionChoiceViewModel : ViewModelBase
    {
        private readonly IEdsAcquisitionParameter parameter;

        public EdsPerformEdsAcquisitionChoiceViewModel(IEdsAcquisitionParameter parameter) => this.parameter = parameter;

        public bool EdsAcquisitionEnabled
        {
            get => parameter.IsEnabled;
            set
            {
                parameter.IsEnabled = value;
                OnPropertyChanged();
            }
        }
    }

    public class EdsDwellTimeViewModel : ViewModelBase
    {
        private readonly IEdsDwellTimeParameter parameter;

        public EdsDwellTimeViewModel(IEdsDwellTimeParameter parameter) => this.parameter = parameter;

        public double DwellTime
        {
            get => parameter.DwellTime;
            set
            {
                parameter.DwellTime = value;
                OnPropertyChanged();
            }
        }
    }

    public class EdsTargetElementsViewModel : ViewModelBase
    {
        private readonly IEdsElementsParameter parameter;

        public EdsTargetElementsViewModel(IEdsElementsParameter parameter, IDialogFactoryService dialogFactoryService) => this.parameter = parameter;

        public IReadOnlyList<string> Elements
        {
            get => parameter.Elements;
            set
            {
                parameter.Elements = value;
                OnPropertyChanged();
            }
        }
    }

    public class EdsRelativeResolutionChoiceViewModel : ViewModelBase
    {
        private readonly IEdsResolutionParameter parameter;

        public EdsRelativeResolutionChoiceViewModel(IEdsResolutionParameter parameter) => this.parameter = parameter;

        public double RelativeResolution
        {
            get => parameter.RelativeResolution;
            set
            {
                parameter.RelativeResolution = value;
                OnPropertyChanged();
            }
        }
    }
}
