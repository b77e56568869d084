/*
 * Exposes the microscope's working distance, brightness and contrast as bindable properties and
 * sends changes back to it through a 200 ms debounce. A setter that changes a value marks that
 * setting as pending and restarts the timer. When the timer fires, only the pending settings are
 * sent, each with its latest value. Change events from the manager feed the same setters, so
 * values reported by the microscope are also sent back once the timer elapses. The auto-focus and
 * auto contrast/brightness commands run their microscope calls on the thread pool.
 */
using Maps.Plugin.Phenom.Manager;
using Maps.Plugins.ViewModels;
using System;
using System.Timers;

namespace Maps.Plugin.Phenom.ViewModels
{
    public class MicroscopeControlViewModel : ViewModelBase
    {
        #region variables
        private PhenomMicroscopeManager microscopeManager;
        private Timer debounceTimer;
        #endregion variables

        public MicroscopeControlViewModel(PhenomMicroscopeManager microscopeManager)
        {
            this.microscopeManager = microscopeManager;
            // A missing working distance becomes 0.
            WorkingDistance = microscopeManager.WorkingDistance.GetValueOrDefault();
            Brightness = microscopeManager.Brightness;
            Contrast = microscopeManager.Contrast;

            microscopeManager.WorkingDistanceChanged += MicroscopeManager_WDChanged;
            microscopeManager.WDLimitsChanged += MicroscopeManager_WDLimitsChanged;
            microscopeManager.BrightnessChanged += MicroscopeManager_BrightnessChanged;
            microscopeManager.ContrastChanged += MicroscopeManager_ContrastChanged;

            // The limits are read straight from the manager, so only a notification is needed for
            // bindings to pick them up.
            OnPropertyChanged(nameof(WorkingDistanceMin));
            OnPropertyChanged(nameof(WorkingDistanceMax));

            AutoFocusCommand = new MapsCommand((_) => RunAutoFocus(), nameof(AutoFocusCommand));
            AutoCBCommand = new MapsCommand((_) => RunACB(), nameof(AutoCBCommand));

            // The timer is created after the initial values are assigned. Those assignments
            // therefore only set the pending flags without starting it, and the first later change
            // sends all three settings.
            debounceTimer = new Timer(200) { AutoReset = false};
            debounceTimer.Elapsed += DebounceTimer_Elapsed;

        }

        private void MicroscopeManager_BrightnessChanged(object sender, double e)
        {
            Brightness = e;
        }

        private void MicroscopeManager_ContrastChanged(object sender, double e)
        {
            Contrast = e;
        }

        private void MicroscopeManager_WDLimitsChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(WorkingDistanceMin));
            OnPropertyChanged(nameof(WorkingDistanceMax));
        }


        private void MicroscopeManager_WDChanged(object sender, double? e)
        {
            // A null reading from the microscope sets 0.
            WorkingDistance = e.GetValueOrDefault();
        }

        public double WorkingDistanceMin
        {
            get { return microscopeManager.WDLimits.Min; }
        }
        public double WorkingDistanceMax
        {
            get { return microscopeManager.WDLimits.Max; }

        }

        private bool setWDDebounced;
        private double workingDistance;
        public double WorkingDistance
        {
            get { return workingDistance; }

            set
            {
                // Exact comparison: an equal value neither notifies nor schedules a write.
                if(workingDistance != value)
                {
                    workingDistance = value;
                    Debounce(setWD: true);
                    OnPropertyChanged(nameof(WorkingDistance));
                }
            }
        }

        private bool setBrightessDebounced;
        private double brightness;
        public double Brightness
        {
            get { return brightness; }

            set
            {
                if (brightness != value) 
                { 
                    brightness = value; 
                    Debounce(setBrightness: true); 
                    OnPropertyChanged(nameof(Brightness)); 
                }
            }
        }

        private bool setContrastDebounced;
        private double contrast;
        public double Contrast
        {
            get { return contrast; }
            set 
            { 
                if(contrast != value) 
                { 
                    contrast = value; 
                    Debounce(setContrast: true); 
                    OnPropertyChanged(nameof(Contrast)); 
                }
            }
        }

        public MapsCommand AutoFocusCommand { get; }
        public MapsCommand AutoCBCommand { get; }

        #region MethodPrivate
        /// <summary>
        /// Flags accumulate with |=, so all settings changed within one window are sent, and Stop
        /// then Start moves the deadline to 200 ms after the latest change. For example, brightness
        /// set at 0 ms and contrast set at 150 ms give a single send of both at about 350 ms.
        /// </summary>
        private void Debounce(bool setWD = false, bool setBrightness = false, bool setContrast = false)
        {
            setWDDebounced |= setWD;
            setContrastDebounced |= setContrast;
            setBrightessDebounced |= setBrightness;

            if (debounceTimer == null)
            {
                return;
            }
            debounceTimer.Stop();
            debounceTimer.Start();
        }

        /// <summary>
        /// With no synchronizing object set, this runs on a thread-pool thread. Each flag is
        /// cleared before its value is sent, and the value sent is whatever the field holds at that
        /// moment.
        /// </summary>
        private void DebounceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (setWDDebounced)
            {
                setWDDebounced = false;
                microscopeManager.SetWorkingDistance(workingDistance);
            }
            if (setBrightessDebounced)
            {
                setBrightessDebounced = false;
                microscopeManager.SetBrightess(brightness);
            }
            if (setContrastDebounced)
            {
                setContrastDebounced = false;
                microscopeManager.SetContrast(contrast);
            }
        }

        /// <summary>
        /// async void, so the command returns at once while the microscope call runs on the thread
        /// pool.
        /// </summary>
        private async void RunAutoFocus()
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                microscopeManager.RunAutoFocus();
            });
        }

        /// <summary>
        /// Same pattern as RunAutoFocus, for the automatic contrast and brightness routine.
        /// </summary>
        private async void RunACB()
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                microscopeManager.RunAutoContrastBrightess();
            });
        }
    #endregion MethodPrivate
    }
}
