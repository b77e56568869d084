/*
 * Edits the acquisition settings of one tile layer and keeps several derived values current for
 * display: the HFW limit warning, the time for a single tile and the remaining time of the layer's
 * acquisition job. The constructor loads the layer's cached parameters, builds the focus settings
 * model and subscribes to the job director, the time estimation service, the lock service, the
 * microscope and the layer. Most of these events end in Debounce, and microscope events are first
 * marshalled through the dispatcher. OnDispose removes the handlers that the constructor adds.
 */
using System;
using System.ComponentModel;
using Rendario.Applications.Perseus.Base;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.PerseusBase;
using Maps.Plugin.Phenom.Manager;
using Maps.Plugin.Phenom.Manager.Interfaces;
using Maps.Plugin.Phenom.Manager.Jobs;
using Maps.Plugin.Phenom.ViewModels;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.JobControl;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.ViewModels.Validation.Base;

namespace Maps.Plugin.Aldalix.ViewModels
{
	public class TileSetEditViewModel : TileSetEditViewModelBase
	{
		private readonly IPhenomTileLayerManager           tileLayerManager;
		private readonly ISystemLockService                systemLockService;
		private readonly IDispatcherService                dispatcherService;
		private readonly IJobControlTimeEstimationContainerService jobEstimationService;
		private readonly IJobDirector                      jobDirector;

		/// <summary>
		/// Backing field, so that the setter can raise PropertyChanged only when the value really
		/// changes.
		/// </summary>
		private TimeSpan? estimatedAcquisitionTime;

		public TileSetEditViewModel(PhenomMicroscopeManager microscopeManager,
		                            IPhenomTileLayerManager tileLayerManager,
		                            IServiceLocator serviceFactory,
		                            ITileLayer tileLayer,
		                            ITileLayerDataCache<PhenomAcquisitionParameters> tileLayerDataCache) : 
			
			base(microscopeManager, 
			     tileLayerManager, 
			     serviceFactory, 
			     tileLayer)
		{
			this.tileLayerManager = tileLayerManager;
			
			systemLockService   = serviceFactory.GetService<ISystemLockService>();
			dispatcherService   = serviceFactory.GetService<IDispatcherService>();
			jobEstimationService = serviceFactory.GetService<IJobControlTimeEstimationContainerService>();
			
			// The data cache is only read when a layer is given, so a null layer also leaves the
			// cache untouched.
			if (tileLayer != null)
			{
				AcquisitionParameters = tileLayerDataCache.GetParameters(tileLayer);
				tileLayer.DataSizeParameterChanged += CurrentTileLayer_DataSizeParameterChanged;
				tileLayer.PropertyChanged          += TileLayer_PropertyChanged;
			}
			
			jobDirector    =  serviceFactory.GetService<IJobDirector>();
			jobDirector.CurrentJobChanged += DebounceEventHandler;
			jobDirector.QueuedJobsChanged += DebounceEventHandler;
			jobDirector.StateChanged      += DebounceEventHandler;
			
			jobEstimationService.JobTimeRemainingChanged += JobEstimationService_JobTimeRemainingChanged;

			systemLockService.IsLockedChanged += DebounceEventHandler;

			TileSetLockFieldsVm.ErrorsChanged += TileSetLockFieldsVm_ErrorsChanged;

			if (microscopeManager != null)
			{
				microscopeManager.ConnectionStateChanged += microscopeManager_ConnectionStateChanged;
				microscopeManager.IsSemReadyChanged      += MicroscopeManager_IsSemReadyChanged;
			}
			
			// Runs before FocusOptionsViewModel exists, so rule checks here cannot reach the focus
			// settings.
			ApplyAllRulesIfReady();

			// Gets acquisitionParameters after the cache assignment above, so the focus settings
			// share the layer's cached parameters.
			FocusOptionsViewModel = new TileSetFocusSettingsViewModel(microscopeManager,
			                                                          acquisitionParameters,
			                                                          this,
			                                                          dispatcherService,
			                                                          serviceFactory.GetService<ILayerLockService>(),
			                                                          serviceFactory.GetService<IViewerObjectsService>());

			// Runs after the job director subscriptions, so a later remaining-time event can
			// replace this starting value.
			InitializeAcquisitionRemainingTime();

			UpdateSingleImageTimeNeeded();
			UpdateState();
		}

		public TileSetFocusSettingsViewModel FocusOptionsViewModel { get; private set; }
		
		public bool DisplayHfwLimitWarning
		{
			get => Get<bool>();
			private set => Set(value);
		}

		public TimeSpan? SingleImageTimeNeeded { get; private set; }

		/// <summary>
		/// Null means no estimate: the layer has no acquisition job and still has tiles to acquire.
		/// </summary>
		public TimeSpan? EstimatedAcquisitionTime
		{
			get => estimatedAcquisitionTime;
			private set
			{
				// Comparing nullable values means null to null or equal durations raise no
				// notification.
				if (estimatedAcquisitionTime != value)
				{
					estimatedAcquisitionTime = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// True only when the base allows editing, the microscope can set scan rotation and the
		/// layer's permissions include ChangeScanRotation.
		/// </summary>
		public bool CanEditScanRotation => CanEditAcquisitionParameters && 
		                                   microscopeManager.CanSetScanRotation &&
		                                   CurrentTileLayer.Permissions.HasFlag(LayerPermission.ChangeScanRotation);

		#region Overrides

		protected override void UpdateParameters()
		{
			UpdateHfwWarning();
			
			base.UpdateParameters();
		}

		protected override void AcquisitionParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(AcquisitionParameters.Hfw))
			{
				UpdateHfwWarning();
			}
			
			base.AcquisitionParameters_PropertyChanged(sender, e);
		}

		protected override void OnCurrentTileLayerPropertyChanged(string propertyName)
		{
			if (CurrentTileLayer != null)
			{
				if (propertyName == nameof(CurrentTileLayer.TileHfw))
				{
					// Copies the layer's tile HFW in meters into the parameters, so an external
					// change of the layer's HFW shows in the editor.
					AcquisitionParameters.Hfw = CurrentTileLayer.TileHfw.Meters;
				}
			}
			
			base.OnCurrentTileLayerPropertyChanged(propertyName);
		}

		protected override void HandlePropertyChanged(string propertyName)
		{
			// Only frame count and resolution trigger a new single tile estimate; every property
			// still reaches Debounce.
			if (propertyName == nameof(AcquisitionParameters.FrameCount) || 
			    propertyName == nameof(AcquisitionParameters.Resolution))
			{
				UpdateSingleImageTimeNeeded();
			}

			Debounce();
			
			base.HandlePropertyChanged(propertyName);
		}

		protected override void UpdateState()
		{
			// Recomputed before the base update, so the warning matches the state that the base
			// then uses.
			UpdateHfwWarning();

			base.UpdateState();
		}

		#endregion

		#region Private methods

		#region Event handlers

		private void microscopeManager_ConnectionStateChanged(object sender, EventArgs e)
		{
			// Marshalled through the dispatcher because the microscope may raise this event on
			// another thread.
			dispatcherService.BeginInvoke(() =>
			{
				Debounce();
			});
		}

		private void MicroscopeManager_IsSemReadyChanged(object sender, bool ready)
		{
			dispatcherService.BeginInvoke(() =>
			{
				ApplyAllRulesIfReady();
			});
		}

		#endregion

		private void ApplyAllRulesIfReady()
		{
			// A fully acquired layer needs no rule checks.
			if (CurrentTileLayer?.AllTilesAreAcquired == true)
				return;
			
			// A null manager counts as not ready, so no rules are applied.
			if (microscopeManager?.IsSemDeviceReady == true)
			{
				ApplyAllRules();
			}
		}

		/// <summary>
		/// Async void: the estimate arrives later and PropertyChanged is raised by hand, because
		/// SingleImageTimeNeeded is an auto-property.
		/// </summary>
		private async void UpdateSingleImageTimeNeeded()
		{
			SingleImageTimeNeeded = await tileLayerManager.EstimateSingleTileAcquisitionTimeAsync(CurrentTileLayer);
			
			OnPropertyChanged(nameof(SingleImageTimeNeeded));
		}
		
		private void JobEstimationService_JobTimeRemainingChanged(object sender, JobTimeRemainingEventArgs e)
		{
			if (CurrentTileLayer != null)
			{
				// Only accepts an update if the event's job is an AcquisitionJob for this layer;
				// times of other jobs are ignored.
				if (jobDirector.IsLayerInJob<AcquisitionJob>(CurrentTileLayer.Guid, true, true,
				                                             job => job.Guid == e.JobGuid))
				{
					EstimatedAcquisitionTime = e.RemainingTime;
				}
			}
		}
		
		/// <summary>
		/// Sets a starting value before any time event has arrived: the job's remaining time if a
		/// job exists, zero if every tile is acquired, null otherwise. For example, a layer with no
		/// job and every tile acquired shows zero.
		/// </summary>
		private void InitializeAcquisitionRemainingTime()
		{
			if (CurrentTileLayer != null)
			{
				var job = jobDirector.GetJobFromLayer<AcquisitionJob>(CurrentTileLayer.Guid,
				                                                      true,
				                                                      true,
				                                                      null);

				if (job != null)
				{
					EstimatedAcquisitionTime = jobEstimationService.GetJobRemainingTime(job.Guid);
					
					return;
				}

				if (CurrentTileLayer.AllTilesAreAcquired)
				{
					EstimatedAcquisitionTime = TimeSpan.Zero;
				
					return;
				}
			}

			EstimatedAcquisitionTime = null;
		}

		private void UpdateHfwWarning()
		{
			// The warning appears only for an unfinished layer whose HFW is outside SafeHwLimits
			// and has no validation error on TileHfw, so an error replaces the warning.
			DisplayHfwLimitWarning = AcquisitionParameters != null &&
			                         !CurrentTileLayer.AllTilesAreAcquired &&
			                         !TileLayerLimits.SafeHwLimits.ValueIsInLimits(AcquisitionParameters.Hfw) &&
			                         !HasAnyErrors(nameof(ITileLayer.TileHfw));
		}

		private void DebounceEventHandler(object sender, EventArgs e)
		{
			Debounce();
		}

		private void CurrentTileLayer_DataSizeParameterChanged(object sender, string e)
		{
			Debounce();
		}


		private void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Completing the layer hides the HFW warning, so this property is checked on its own.
			if (e.PropertyName == nameof(ITileLayer.AllTilesAreAcquired))
			{
				UpdateHfwWarning();
			}
		}

		/// <summary>
		/// A change in the lock fields' errors can add or remove a TileHfw error, which
		/// UpdateHfwWarning checks.
		/// </summary>
		private void TileSetLockFieldsVm_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
		{
			UpdateHfwWarning();
		}

		/// <summary>
		/// Each subscription added in the constructor is removed here, so any new handler needs a
		/// matching removal.
		/// </summary>
		protected override void OnDispose(bool disposing)
		{
			if (disposing)
			{
				jobDirector.CurrentJobChanged -= DebounceEventHandler;
				jobDirector.QueuedJobsChanged -= DebounceEventHandler;
				jobDirector.StateChanged      -= DebounceEventHandler;
				
				systemLockService.IsLockedChanged -= DebounceEventHandler;
				
				jobEstimationService.JobTimeRemainingChanged -= JobEstimationService_JobTimeRemainingChanged;

				TileSetLockFieldsVm.ErrorsChanged -= TileSetLockFieldsVm_ErrorsChanged;
				
				if (microscopeManager != null)
				{
					microscopeManager.ConnectionStateChanged -= microscopeManager_ConnectionStateChanged;
					microscopeManager.IsSemReadyChanged      -= MicroscopeManager_IsSemReadyChanged;
				}
				
				if (CurrentTileLayer != null)
				{
					CurrentTileLayer.DataSizeParameterChanged -= CurrentTileLayer_DataSizeParameterChanged;
					CurrentTileLayer.PropertyChanged          -= TileLayer_PropertyChanged;
				}
				
				FocusOptionsViewModel.Dispose();
				// Cleared after the focus model is disposed, since that model was built from these
				// parameters.
				AcquisitionParameters = null;
			}
			
			base.OnDispose(disposing);
		}
		
		#endregion
	}
}
