// Stand-in for the MAPS plug-in SDK's view-model layer: the view-model base, commands, validation rules,
// the tile set panel base, the settings page contract and the event aggregator.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels.Validation.Base;

namespace Maps.Plugins.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected T Get<T>([CallerMemberName] string propertyName = null) =>
            values.TryGetValue(propertyName, out var value) ? (T)value : default;

        /// <summary>Stores the value and raises PropertyChanged; false when the value was already there.</summary>
        protected bool Set<T>(T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(Get<T>(propertyName), value))
            {
                return false;
            }
            values[propertyName] = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public void Dispose()
        {
            OnDispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void OnDispose(bool disposing)
        {
        }
    }

    public class MapsCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<bool> canExecute;
        private readonly string name;
        private readonly bool logExecution;

        public MapsCommand(Action<object> execute, string name, bool logExecution = true) : this(execute, () => true, name, logExecution)
        {
        }

        public MapsCommand(Action<object> execute, Func<bool> canExecute, string name, bool logExecution = true)
        {
            this.execute = execute;
            this.canExecute = canExecute;
            this.name = name;
            this.logExecution = logExecution;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecute();

        public void Execute(object parameter)
        {
            if (logExecution)
            {
                Log.Trace(this, $"{name} executed");
            }
            execute(parameter);
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }

    /// <summary>Base of a plug-in's tile set panel: the layer, its limits, its validation and its state.</summary>
    public abstract class TileSetEditViewModel : ValidatingViewModelBase
    {
        private readonly IMicroscopeManager microscopeManager;
        private readonly ILayerLockService layerLockService;
        private readonly IDispatcherService dispatcherService;

        protected TileSetEditViewModel(IServiceLocator serviceFactory, IMicroscopeManager microscopeManager, ITileLayer tileLayer, ITileLayerLimits limits)
        {
            this.microscopeManager = microscopeManager;
            layerLockService = serviceFactory.GetService<ILayerLockService>();
            dispatcherService = serviceFactory.GetService<IDispatcherService>();
            CurrentTileLayer = tileLayer;
            CurrentTileLayerLimits = limits;
            TileSetLockFieldsVm = new TileSetLockFieldsViewModel(tileLayer, limits);
            ApplySettingsToMicroscopeCommand = new MapsCommand(_ => ApplySettingsToMicroscope(), () => CanEditAcquisitionParameters, nameof(ApplySettingsToMicroscopeCommand));
            if (tileLayer != null)
            {
                tileLayer.PropertyChanged += CurrentTileLayer_PropertyChanged;
            }
        }

        public ITileLayer CurrentTileLayer { get; }

        public ITileLayerLimits CurrentTileLayerLimits { get; }

        /// <summary>The fields that lock once tiles are acquired: the tile HFW.</summary>
        public TileSetLockFieldsViewModel TileSetLockFieldsVm { get; }

        public MapsCommand ApplySettingsToMicroscopeCommand { get; }

        public bool CanEditAcquisitionParameters
        {
            get => Get<bool>();
            private set => Set(value);
        }

        public int OverlapHorizontalPixels => (int)Math.Round(CurrentTileLayer.Overlap * CurrentTileLayer.ScanResolution.Width);

        public int OverlapVerticalPixels => (int)Math.Round(CurrentTileLayer.Overlap * CurrentTileLayer.ScanResolution.Height);

        public bool HasAnyErrors(string propertyName) => HasError(propertyName) || TileSetLockFieldsVm.HasError(propertyName);

        protected abstract void ApplySettingsToMicroscope();

        protected void Debounce() => dispatcherService.BeginInvoke(UpdateState);

        protected virtual void UpdateState()
        {
            CanEditAcquisitionParameters = microscopeManager?.IsConnected == true && CurrentTileLayer != null &&
                                           !CurrentTileLayer.AllTilesAreAcquired && !layerLockService[CurrentTileLayer.Guid].IsLocked;
            ApplySettingsToMicroscopeCommand.RaiseCanExecuteChanged();
        }

        protected virtual void OnCurrentTileLayerPropertyChanged(string propertyName) => TileSetLockFieldsVm.ApplyAllRules();

        private void CurrentTileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e) => OnCurrentTileLayerPropertyChanged(e.PropertyName);

        protected override void OnDispose(bool disposing)
        {
            if (disposing && CurrentTileLayer != null)
            {
                CurrentTileLayer.PropertyChanged -= CurrentTileLayer_PropertyChanged;
            }
            base.OnDispose(disposing);
        }
    }

    public class TileSetLockFieldsViewModel : ValidatingViewModelBase
    {
        public TileSetLockFieldsViewModel(ITileLayer tileLayer, ITileLayerLimits limits)
        {
            Rules.Add(nameof(ITileLayer.TileHfw),
                () => $"Tile HFW must be between {limits.TileHfwMin} and {limits.TileHfwMax}",
                () => tileLayer == null || limits == null ||
                      tileLayer.TileHfw.Meters >= limits.TileHfwMin.Meters && tileLayer.TileHfw.Meters <= limits.TileHfwMax.Meters);
            ApplyAllRules();
        }
    }
}

namespace Maps.Plugins.ViewModels.Validation.Base
{
    public class Rules
    {
        private readonly List<(string PropertyName, Func<string> Message, Func<bool> IsValid)> rules =
            new List<(string, Func<string>, Func<bool>)>();

        public IEnumerable<string> PropertyNames => rules.Select(rule => rule.PropertyName).Distinct();

        public void Add(string propertyName, Func<string> message, Func<bool> isValid) => rules.Add((propertyName, message, isValid));

        /// <summary>The message of the first rule on the property that does not hold, else null.</summary>
        public string GetError(string propertyName) =>
            rules.Where(rule => rule.PropertyName == propertyName && !rule.IsValid()).Select(rule => rule.Message()).FirstOrDefault();
    }

    /// <summary>A view-model whose rules are checked when their property changes; a broken rule's message is its error.</summary>
    public class ValidatingViewModelBase : ViewModels.ViewModelBase, INotifyDataErrorInfo
    {
        private readonly Dictionary<string, string> errors = new Dictionary<string, string>();

        public Rules Rules { get; } = new Rules();

        public bool HasErrors => errors.Count > 0;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public IEnumerable GetErrors(string propertyName) =>
            propertyName != null && errors.TryGetValue(propertyName, out var error) ? new[] { error } : new string[0];

        public bool HasError(string propertyName) => errors.ContainsKey(propertyName);

        public void ApplyAllRules()
        {
            foreach (var propertyName in Rules.PropertyNames)
            {
                ApplyRules(propertyName);
            }
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            ApplyRules(propertyName);
        }

        private void ApplyRules(string propertyName)
        {
            var error = Rules.GetError(propertyName);
            errors.TryGetValue(propertyName, out var previous);
            if (error == previous)
            {
                return;
            }
            if (error == null)
            {
                errors.Remove(propertyName);
            }
            else
            {
                errors[propertyName] = error;
            }
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }
}

namespace Maps.Plugins.ViewModels.Interfaces
{
    public enum ApplySettingsResult
    {
        Success,
        Failed,
    }

    /// <summary>A page of the host's settings dialog.</summary>
    public interface ISettings
    {
        bool IsValid { get; }
        bool IsDirty { get; }
        event EventHandler AreSettingsChanged;

        ApplySettingsResult Apply();
        void ImportSettings();
        void RefreshSettings();
    }
}

namespace Maps.Plugins.ViewModels.Messaging
{
    public interface IHandle<in T>
    {
        void Handle(T message);
    }

    public interface IEventAggregator
    {
        void Subscribe(object subscriber);
        void Unsubscribe(object subscriber);
        void PublishOnCurrentThread<T>(T message);
    }

    /// <summary>Holds its subscribers weakly, so a view-model that is gone stops receiving.</summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly List<WeakReference> subscribers = new List<WeakReference>();

        public void Subscribe(object subscriber) => subscribers.Add(new WeakReference(subscriber));

        public void Unsubscribe(object subscriber) => subscribers.RemoveAll(known => known.Target == subscriber);

        public void PublishOnCurrentThread<T>(T message)
        {
            subscribers.RemoveAll(subscriber => !subscriber.IsAlive);
            foreach (var handler in subscribers.Select(subscriber => subscriber.Target).OfType<IHandle<T>>().ToList())
            {
                handler.Handle(message);
            }
        }
    }
}
