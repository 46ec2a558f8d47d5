/*
 * Runs a coach-vibrations test screen that counts down while the user slouches and buzzes the
 * sensor when the count runs out. Activate records whether coach vibrations were enabled and stops
 * any buzzer session. After a short delay it subscribes PostureChangeDelegate to posture
 * notifications. A slouch starts StartHidingAnimation, which runs a per-second countdown timer and
 * a one-shot timer that buzzes, shows the buzz image for one second and then restarts the cycle;
 * good posture stops the cycle through ResetCountDown. The counter and visibility properties raise
 * PropertyChanged for the bound view, and BackCommand calls CleanUp before navigating back to
 * settings.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using TalleRix.Core;
using QuaveRia.Core.Contracts;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Wpf.Views;

namespace QuaveRia.Wpf.ViewModels
{
    public class CoachVibrationsTestDelayViewModel : CoachVibrationsBaseViewModel, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Display steps used by SwitchDisplay; posture changes are acted on only while the step is
        /// CountDown.
        /// </summary>
        private enum CoachVibrationsInAppStep { CountDown, Vibrate }
        /// <summary>
        /// Delay in seconds after Activate before posture notifications are subscribed.
        /// </summary>
        private const int SecondsBeforeListeningToSlouch = 3;
        /// <summary>
        /// How long the buzz image stays shown before the countdown cycle restarts.
        /// </summary>
        private const int BuzzLengthSeconds = 1;
        private readonly IAnalytics _analytics;
        private readonly ILog _log;
        private Visibility _imageHollowVisibility;
        private Visibility _fillColorVisibility;
        private int _secondsLeftCountDown;
        private Visibility _countDownTextVisibility;
        private Visibility _imageBuzzVisibility;
        private RelayCommand _nextCommand;
        private RelayCommand _backCommand;
        private bool _canInteract;
        private readonly ISensorManager _sensorManager;
        private readonly ICoachVibrationsManager _coachVibrationsManager;
        /// <summary>
        /// Holds the pending one-shot timer of a cycle: first the timer that fires when the
        /// countdown ends, then the one that ends the buzz phase.
        /// </summary>
        private System.Threading.Timer _hiddingTimer;
        private System.Threading.Timer _countDownTimer;
        private System.Threading.Timer _delayTimer;
        /// <summary>
        /// Enabled state captured in Activate, so CleanUp can re-enable coach vibrations on
        /// leaving.
        /// </summary>
        private bool _wasCoachVibrationsEnabled;
        private CoachVibrationsInAppStep _currentStep;
        /// <summary>
        /// Set on the first slouch of a cycle so that further slouch notifications don't restart
        /// the timers; cleared by ResetCountDown and CleanUp.
        /// </summary>
        private bool _countDownInProgress;

        public CoachVibrationsTestDelayViewModel(IAnalytics analytics, ISensorManager sensorManager, ICoachVibrationsManager coachVibrationsManager)
        {
            _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            _analytics = analytics;
            _sensorManager = sensorManager;
            _coachVibrationsManager = coachVibrationsManager;
            CanInteract = true;
        }

        public RelayCommand NextCommand => _nextCommand ?? (_nextCommand = new RelayCommand(() =>
        {
        }, () => CanInteract));

        public RelayCommand BackCommand => _backCommand ?? (_backCommand = new RelayCommand(() =>
        {
            // Timers and the posture subscription are stopped before leaving, so no callback keeps
            // changing this view model or buzzing the sensor after navigation.
            CleanUp();
            // Delivered only to CoachVibrationsViewModel recipients, which activate the Settings
            // sub view model and show it with a reverse slide.
            Messenger.Default.Send<CoachVibrationsNavigation, CoachVibrationsViewModel>(new CoachVibrationsNavigation { CoachVibrationsNavigationType = CoachVibrationsNavigationType.Settings, TransitionType = TransitionType.SlideReverse });
        }, () => CanInteract));

        /// <summary>
        /// Called by the sensor manager on each posture change once Activate's delay has elapsed;
        /// states other than Good and Slouch are ignored.
        /// </summary>
        private void PostureChangeDelegate(LBSensor.PostureState postureState)
        {
            switch (postureState)
            {
                case LBSensor.PostureState.Good:
                    if (_currentStep == CoachVibrationsInAppStep.CountDown)
                    {
                        ResetCountDown();
                    }
                    break;
                case LBSensor.PostureState.Slouch:
                    if (_currentStep == CoachVibrationsInAppStep.CountDown)
                    {
                        // Repeated Slouch reports during a running countdown are ignored, and only
                        // the first one starts the cycle.
                        if (!_countDownInProgress)
                        {
                            _countDownInProgress = true;
                            StartHidingAnimation();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Starts one countdown-and-buzz cycle and reschedules itself after each buzz, so the cycle
        /// repeats until ResetCountDown or CleanUp cancels it. Example with
        /// SecondsBeforeVibrateBuffer 5: the counter shows 5 and drops by one each second. At 5 s
        /// the countdown visuals hide, the buzz image shows and the sensor buzzes. At 6 s the
        /// visuals return and a new cycle starts at 5.
        /// </summary>
        private void StartHidingAnimation()
        {
            // Returns before any timer starts when no WPF application is running.
            if (Application.Current == null) return;

            // Dispatcher.Invoke sends the message on the UI thread, because this method also runs
            // from thread-pool timer callbacks; the view gets the buffer length as the animation
            // duration.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Messenger.Default.Send<HiddenRectangleAnimationInfo, CoachVibrationsTestDelayView>(new HiddenRectangleAnimationInfo { AnimationDurationSeconds = _coachVibrationsManager.SecondsBeforeVibrateBuffer });
            });

            SecondsLeftCountDown = _coachVibrationsManager.SecondsBeforeVibrateBuffer;
            // The previous countdown timer is disposed before replacement, so a restarted cycle
            // does not leave a second timer decrementing the counter.
            _countDownTimer?.Dispose();
            _countDownTimer = null;
            _countDownTimer = new System.Threading.Timer(x =>
            {
                SecondsLeftCountDown--;
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

            _hiddingTimer?.Dispose();
            _hiddingTimer = null;
            // The infinite period makes this a one-shot timer that fires once, after the buffer
            // seconds.
            _hiddingTimer = new System.Threading.Timer(x =>
            {
                ImageHollowVisibility = Visibility.Hidden;
                FillColorVisibility = Visibility.Hidden;
                CountDownTextVisibility = Visibility.Hidden;
                ImageBuzzVisibility = Visibility.Visible;
                _sensorManager.BuzzSensor();

                // The timer disposes itself inside its own callback and is replaced by the
                // buzz-end timer in the same field, so ResetCountDown or CleanUp can cancel
                // whichever phase is pending.
                _hiddingTimer?.Dispose();
                _hiddingTimer = null;
                _hiddingTimer = new System.Threading.Timer(x2 =>
                {
                    ImageBuzzVisibility = Visibility.Hidden;
                    ImageHollowVisibility = Visibility.Visible;
                    FillColorVisibility = Visibility.Visible;
                    CountDownTextVisibility = Visibility.Visible;

                    _hiddingTimer?.Dispose();
                    _hiddingTimer = null;
                    // Each restart recreates both timers and resets the counter to the buffer
                    // value.
                    StartHidingAnimation();
                }, null, TimeSpan.FromSeconds(BuzzLengthSeconds), System.Threading.Timeout.InfiniteTimeSpan);
            }, null, TimeSpan.FromSeconds(_coachVibrationsManager.SecondsBeforeVibrateBuffer), System.Threading.Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Cancels a running cycle when posture becomes good. It stops both timers, sends an
        /// animation message with duration 0, and restores the countdown visuals with a full
        /// counter.
        /// </summary>
        private void ResetCountDown()
        {
            _countDownInProgress = false;

            _countDownTimer?.Dispose();
            _countDownTimer = null;

            _hiddingTimer?.Dispose();
            _hiddingTimer = null;

            Application.Current.Dispatcher.Invoke(() =>
            {
                Messenger.Default.Send<HiddenRectangleAnimationInfo, CoachVibrationsTestDelayView>(new HiddenRectangleAnimationInfo { AnimationDurationSeconds = 0 });
            });

            SecondsLeftCountDown = _coachVibrationsManager.SecondsBeforeVibrateBuffer;
            ImageBuzzVisibility = Visibility.Hidden;
            ImageHollowVisibility = Visibility.Visible;
            FillColorVisibility = Visibility.Visible;
            CountDownTextVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Stops every timer and drops the posture subscription; runs before navigating away.
        /// </summary>
        private void CleanUp()
        {
            _hiddingTimer?.Dispose();
            _hiddingTimer = null;
            _countDownTimer?.Dispose();
            _countDownTimer = null;
            _delayTimer?.Dispose();
            _delayTimer = null;

            _countDownInProgress = false;
            _sensorManager.UnsubscribeFromPostureChangeNotifications(PostureChangeDelegate);

            // Coach vibrations are re-enabled and the current values sent to the sensor only when
            // they were on at Activate; otherwise the setting is left as it is.
            if (_wasCoachVibrationsEnabled)
            {
                _coachVibrationsManager.IsCoachVibrationsEnabled = true;
                _coachVibrationsManager.SendCurrentValuesToSensor();
            }
        }

        /// <summary>
        /// Stops the cycle timers and shows the visuals for the given step. CountDown shows the
        /// hollow image, fill and counter text, and Vibrate shows only the buzz image; _delayTimer
        /// keeps running.
        /// </summary>
        private void SwitchDisplay(CoachVibrationsInAppStep coachVibrationsStep)
        {
            _hiddingTimer?.Dispose();
            _hiddingTimer = null;

            _countDownTimer?.Dispose();
            _countDownTimer = null;

            ImageHollowVisibility = coachVibrationsStep == CoachVibrationsInAppStep.CountDown ? Visibility.Visible : Visibility.Hidden;
            ImageBuzzVisibility = coachVibrationsStep == CoachVibrationsInAppStep.Vibrate ? Visibility.Visible : Visibility.Hidden;
            FillColorVisibility = coachVibrationsStep == CoachVibrationsInAppStep.CountDown ? Visibility.Visible : Visibility.Hidden;
            CountDownTextVisibility = coachVibrationsStep == CoachVibrationsInAppStep.CountDown ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// The setters here return early on an unchanged value, so PropertyChanged fires only on
        /// real changes; timer callbacks set these properties from thread-pool threads.
        /// </summary>
        public bool CanInteract
        {
            get { return _canInteract; }
            set
            {
                if (value == _canInteract) return;
                _canInteract = value;
                OnPropertyChanged();
            }
        }

        public Visibility ImageHollowVisibility
        {
            get { return _imageHollowVisibility; }
            set
            {
                if (value == _imageHollowVisibility) return;
                _imageHollowVisibility = value;
                OnPropertyChanged();
            }
        }

        public Visibility FillColorVisibility
        {
            get { return _fillColorVisibility; }
            set
            {
                if (value == _fillColorVisibility) return;
                _fillColorVisibility = value;
                OnPropertyChanged();
            }
        }

        public Visibility CountDownTextVisibility
        {
            get { return _countDownTextVisibility; }
            set
            {
                if (value == _countDownTextVisibility) return;
                _countDownTextVisibility = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Reset to SecondsBeforeVibrateBuffer in Activate, at each cycle start and in
        /// ResetCountDown, and decremented once per second by the countdown timer.
        /// </summary>
        public int SecondsLeftCountDown
        {
            get { return _secondsLeftCountDown; }
            set
            {
                if (value == _secondsLeftCountDown) return;
                _secondsLeftCountDown = value;
                OnPropertyChanged();
            }
        }

        public Visibility ImageBuzzVisibility
        {
            get { return _imageBuzzVisibility; }
            set
            {
                if (value == _imageBuzzVisibility) return;
                _imageBuzzVisibility = value;
                OnPropertyChanged();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Called by CoachVibrationsViewModel before this screen becomes current. It stops any
        /// buzzer session and arms a one-shot timer that subscribes to posture changes after
        /// SecondsBeforeListeningToSlouch seconds. It then shows the countdown step with a full
        /// counter.
        /// </summary>
        public override void Activate(bool fromPopup = false)
        {
            _wasCoachVibrationsEnabled = _coachVibrationsManager.IsCoachVibrationsEnabled;
            _sensorManager.KillBuzzerSession();

            _delayTimer = new System.Threading.Timer(x =>
            {
                _sensorManager.SubscribeForPostureChangeNotifications(PostureChangeDelegate);
                // We're done, cleanup unused stuff
                if (_delayTimer == null) return;

                _delayTimer?.Dispose();
                _delayTimer = null;
            }, null, TimeSpan.FromSeconds(SecondsBeforeListeningToSlouch), System.Threading.Timeout.InfiniteTimeSpan);

            SecondsLeftCountDown = _coachVibrationsManager.SecondsBeforeVibrateBuffer;
            _currentStep = CoachVibrationsInAppStep.CountDown;
            SwitchDisplay(_currentStep);
        }
    }
}
