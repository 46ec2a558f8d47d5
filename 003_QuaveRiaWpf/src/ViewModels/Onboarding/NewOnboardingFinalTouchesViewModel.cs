/*
 * Drives the onboarding step that sends firmware to the sensor and shows its progress as a
 * coloured circle with a status text. Activate puts the display into the orange transferring
 * state, hides the buttons and asks the sensor manager to download firmware. If the sensor reports
 * that it is rebooting, a firmware update starts and its progress is forwarded to the view as
 * circle animation messages. Otherwise a one-shot timer sends a single full animation after half a
 * second. When the view reports an animation that finished at 100 percent, the display turns to
 * the green ready state, either at once or only after the sensor reports Connected again. Back and
 * Next pass navigation requests to the onboarding coordinator and are enabled only while
 * CanInteract is true.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using TalleRix;
using TalleRix.Core;
using TalleRix.Globals;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Wpf.Helpers.GeneratedObjects;
using QuaveRia.Wpf.Views.Onboarding;
using Timer = System.Threading.Timer;

namespace QuaveRia.Wpf.ViewModels.Onboarding
{
    /// <summary>
    /// Declares its own PropertyChanged event and OnPropertyChanged helper, and every bindable
    /// property below raises change notifications through them.
    /// </summary>
    public class NewOnboardingFinalTouchesViewModel : NewOnboardingBaseViewModel, INotifyPropertyChanged
    {
        #region Private Fields
        /// <summary>
        /// Both commands are created on the first read of their property and reused on later reads.
        /// </summary>
        private RelayCommand _nextCommand;
        private RelayCommand _backCommand;
        private readonly ISensorManager _sensorManager;
        private readonly IAnalytics _analytics;
        private readonly ILog _log;
        private bool _canInteract;
        private readonly IDialog _dialog;
        private string _circleColor;
        private string _circleText;
        /// <summary>
        /// Hidden while the transfer runs and made Visible only by SwitchDisplayReady, so the
        /// navigation buttons appear only after the circle has reached 100 percent.
        /// </summary>
        private Visibility _buttonsVisibility;
        /// <summary>
        /// One-shot timer used when no reboot is needed; its callback disposes it and clears this
        /// field.
        /// </summary>
        private Timer _animationTimer;
        #endregion Private Fields

        #region Public Properties
        /// <summary>
        /// Set by the DownloadFirmware callback in Activate: true on the reboot-and-update path and
        /// false on the timer path. AnimationDone reads it to decide whether to wait for the sensor
        /// to reconnect.
        /// </summary>
        public bool NeedToWaitForSensorRestart { get; set; }
        #endregion Public Properties

        #region Constructor
        public NewOnboardingFinalTouchesViewModel(ISensorManager sensorManager, IDialog dialog, IAnalytics analytics)
        {
            _sensorManager = sensorManager;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _dialog = dialog;
            _analytics = analytics;

            // The view reports the end of each circle animation through this message, and
            // AnimationDone filters those reports.
            Messenger.Default.Register<CircleAnimationDone>(this, AnimationDone);
        }

        #endregion Constructor

        #region Private Methods
        /// <summary>
        /// Only a finished animation counts. With CurrentPercent 60 it returns and nothing changes;
        /// with 100 it either shows the ready state or starts listening for the sensor to come
        /// back.
        /// </summary>
        private void AnimationDone(CircleAnimationDone info)
        {
            if (info.CurrentPercent < 100)
                return;

            if (NeedToWaitForSensorRestart)
            {
                // After a firmware update the sensor must reconnect before the step can finish, so
                // readiness is left to SensorPropertyUpdateCallBack.
                _sensorManager.SubscribeForSensorPropertyUpdateNotifications(SensorPropertyUpdateCallBack);
            }
            else
            {
                SwitchDisplayReady();
            }
        }

        /// <summary>
        /// Receives every sensor property change while subscribed, and only a SensorState of
        /// Connected matters. It unsubscribes before switching, so later state changes no longer
        /// reach this step.
        /// </summary>
        private void SensorPropertyUpdateCallBack(object propertyName, object propertyValue)
        {
            switch ((string)propertyName)
            {
                case "SensorState":
                    // The value is cast to the sensor state enum, so a SensorState update must
                    // carry that type.
                    var newState = (LBSensorProperties.State)propertyValue;

                    if (newState == LBSensorProperties.State.Connected)
                    {
                        _sensorManager.UnsubscribeFromSensorPropertyNotifications(SensorPropertyUpdateCallBack);
                        SwitchDisplayReady();
                    }
                    break;
            }
        }

        /// <summary>
        /// Final state of the step: green circle, success text and visible buttons. CanInteract is
        /// not touched here because Activate has already set it to true.
        /// </summary>
        private void SwitchDisplayReady()
        {
            CircleColor = "#A6D9A1";
            CircleText = Properties.Resources.FinalTouchesSuccess;
            ButtonsVisibility = Visibility.Visible;
        }
        #endregion Private Methods

        #region Commands

        public RelayCommand BackCommand
        {
            get
            {
                // The target type limits delivery to NewOnboardingViewModel recipients, so only
                // the coordinator handles this request; Back leads to the CoachVibrations step.
                return _backCommand ?? (_backCommand = new RelayCommand(() =>
                {
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation
                                                   {
                                                       OnboardingNavigationType =
                                                           NewOnboardingNavigationType.
                                                           CoachVibrations,
                                                       TransitionType = TransitionType.SlideReverse
                                                   });
                }, () => (CanInteract)));
            }
        }

        public RelayCommand NextCommand
        {
            get
            {
                // Moves forward to the VibrationsOnOff step with a forward slide.
                return _nextCommand ?? (_nextCommand = new RelayCommand(() =>
                {
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation
                                                   {
                                                       OnboardingNavigationType =
                                                           NewOnboardingNavigationType.
                                                           VibrationsOnOff,
                                                       TransitionType = TransitionType.Slide
                                                   });
                }, () => (CanInteract)));
            }
        }
        #endregion Commands

        #region Public Properties
        public bool CanInteract
        {
            get { return _canInteract; }

            set
            {
                // Each setter in this region raises PropertyChanged only when the value really
                // changes, using Equals on the new value.
                if (value.Equals(_canInteract)) return;
                _canInteract = value;
                OnPropertyChanged();
            }
        }

        public string CircleColor
        {
            get { return _circleColor; }
            set
            {
                if (value.Equals(_circleColor)) return;
                _circleColor = value;
                OnPropertyChanged();
            }
        }
        public string CircleText
        {
            get { return _circleText; }
            set
            {
                if (value.Equals(_circleText)) return;
                _circleText = value;
                OnPropertyChanged();
            }
        }
        public Visibility ButtonsVisibility
        {
            get { return _buttonsVisibility; }
            set
            {
                if (value.Equals(_buttonsVisibility)) return;
                _buttonsVisibility = value;
                OnPropertyChanged();
            }
        }
        #endregion Public Properties

        #region Implementation of INotifyPropertyChanged

        /// <summary>    
        /// Occurs when a property value changes.    
        /// </summary>    
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region OnPropertyChanged Methods

        /// <summary>    
        /// Raises the <see cref="E:PropertyChanged" /> event.    
        /// </summary>    
        /// <param name="propertyName">Name of the property.</param>    
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The delegate is copied to a local before the null check, so a handler removed
            // between the check and the call cannot lead to invoking null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion OnPropertyChanged Methods

        #region Base Overrides

        /// <summary>
        /// The coordinator calls this every time the step is shown, so returning to the step resets
        /// the display and starts a fresh download.
        /// </summary>
        public override void Activate(bool fromPopup = false)
        {
            _analytics.Page(AnalyticsPageEventsType.OnboardingFinalTouches, null);

            CanInteract = true;
            CircleColor = "#FF9E19";
            CircleText = Properties.Resources.FinalTouchesTransferingText;
            ButtonsVisibility = Visibility.Hidden;

            // The callback receives a status code. SensorIsRebooting selects the firmware update
            // path, and any other code selects the short timer path.
            _sensorManager.DownloadFirmware(code =>
            {
                if (code == LBConstants.StatusCodes.SensorIsRebooting)
                {
                    // Both flags are set before UpdateFirmware starts, so by the time the progress
                    // animation reaches 100, AnimationDone already knows it has to wait for a
                    // reconnect.
                    NeedToWaitForSensorRestart = true;
                    _sensorManager.IsFirmwareUpdating = true;
                    _sensorManager.UpdateFirmware(frmCode =>
                    {
                        // A failed update only shows a dialog; the circle and buttons are not
                        // changed here.
                        if (frmCode == LBConstants.StatusCodes.FailedToUpdateFirmware)
                        {
                            _dialog.ShowMessage("Failed to update Firmware. Please restart your QuaveRia App and try again.",
                                                "Update Firmware Failed");
                        }
                        _log.DebugFormat("UpdateFirmware: Return Code:{0}", frmCode);
                    },
                                                  progress =>
                                                  {
                                                      _log.DebugFormat("UpdateFirmware: Progress:{0}", progress);
                                                      // Each progress value becomes the circle's target
                                                      // percentage and continues from the current arc
                                                      // because StartFromZero is false. For example, the
                                                      // arc grows to 40 and then to 75 without restarting.
                                                      Messenger.Default.Send<CircleAnimationInfo, NewOnboardingFinalTouchesView>(
                                                          new CircleAnimationInfo
                                                          {
                                                              OrbArcAnimationType = OrbArcAnimationType.Standard,
                                                              PercentageValue = (int)progress,
                                                              StartFromZero = false
                                                          });
                                                  });
                }
                else
                {
                    // Fires once after 500 ms, since an infinite period turns off repeats. It
                    // plays a full sweep from zero to 100, and when that animation completes the
                    // step becomes ready directly.
                    _animationTimer = new Timer(state =>
                                                {
                                                    // Set to false again here, so a true value left over
                                                    // from an earlier reboot path no longer applies when
                                                    // this animation finishes.
                                                    NeedToWaitForSensorRestart = false;
                                                    Messenger.Default.Send<CircleAnimationInfo, NewOnboardingFinalTouchesView>(
                                                        new CircleAnimationInfo
                                                        {
                                                            OrbArcAnimationType = OrbArcAnimationType.Standard,
                                                            PercentageValue = 100,
                                                            StartFromZero = true
                                                        });

                                                    // The timer callback runs on a thread pool thread
                                                    // and releases its own timer after its single
                                                    // firing.
                                                    if (_animationTimer != null)
                                                    {
                                                        _animationTimer.Dispose();
                                                        _animationTimer = null;
                                                    }
                                                }, null, TimeSpan.FromMilliseconds(500), Timeout.InfiniteTimeSpan);
                }
            });
        }
        #endregion Base Overrides
    }
}
