/*
 * Runs an onboarding page that shows the sensor's slouch vibration and lets the user choose and
 * then test how long a slouch lasts before it buzzes. A private step enum moves from Initial
 * through Vibrate, Explanation, Customize and Test. NextCommand and BackCommand move between
 * steps, and posture notifications from the sensor manager also advance Initial and drive the Test
 * countdown. SwitchDisplay turns each step into visibility flags and texts that the view binds to
 * through PropertyChanged. Activate must run first: it resets the delay and step and subscribes to
 * posture changes, and CleanUp disposes the timers and unsubscribes before the page is left.
 */
namespace QuaveRia.Wpf.ViewModels.Onboarding
{
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;

    using static TalleRix.Core.LBSensor;

    using QuaveRia.Core.Contracts;
    using QuaveRia.Core.Enums;
    using QuaveRia.Wpf.Annotations;
    using QuaveRia.Wpf.Enums;
    using QuaveRia.Wpf.Helpers;
    using QuaveRia.Wpf.Properties;
    using QuaveRia.Wpf.Views.Onboarding;

    using System;
    using System.Windows;

    /// <summary>
    /// Raises its own PropertyChanged event through OnPropertyChanged. Each bindable setter
    /// compares the new value with the stored one first, so assigning an unchanged value raises no
    /// notification.
    /// </summary>
    public class NewOnboardingCoachVibrationsViewModel : NewOnboardingBaseViewModel, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Seconds Activate waits before subscribing to posture changes; until then a slouch has no
        /// effect on the page.
        /// </summary>
        private const int SecondsBeforeListeningToSlouch = 3;
        /// <summary>
        /// Delay that Activate restores each time the page opens; RefreshCustomizeText shows 120 as
        /// "2 minutes".
        /// </summary>
        private const int SecondsBeforeVibrateDefault = 120;
        /// <summary>
        /// How long the buzz image stays up in the Test loop before the countdown restarts.
        /// </summary>
        private const int BuzzLengthSeconds = 1;

        private RelayCommand _nextCommand;

        private RelayCommand _backCommand;

        private readonly IAnalytics _analytics;

        /// <summary>
        /// Read by the canExecute of both NextCommand and BackCommand.
        /// </summary>
        private bool _canInteract;
        private string _subTitle;
        private string _subText;
        private string _nextButtonText;
        private Visibility _nextButtonVisibility;
        private Visibility _imageHollowVisibility;
        private Visibility _imageIntroVisibility;
        private Visibility _imageBuzzVisibility;
        private Visibility _imageWithOrangeLightningVisibility;

        private Visibility _sliderVisibility;
        private Visibility _timerTextVisibility;
        private Visibility _fillColorVisibility;
        private Visibility _countDownTextVisibility;
        /// <summary>
        /// Backing field of SecondsBeforeVibrate, the delay SaveValuesToSensor writes to the coach
        /// vibrations manager.
        /// </summary>
        private int _secondsBeforeVibrate;
        /// <summary>
        /// Seconds shown in the Test countdown, lowered by _countDownTimer once per second.
        /// </summary>
        private int _secondsLeftCountDown;
        private int _hiddingRectangleHeight;
        /// <summary>
        /// Set when a slouch starts the Test countdown, so further Hunched events don't restart it;
        /// ResetCountDown clears it.
        /// </summary>
        private bool _countDownInProgress;

        /// <summary>
        /// One-shot timer for the Test loop: it first waits SecondsBeforeVibrate, then is replaced
        /// by a timer of BuzzLengthSeconds. Its callbacks, like those of the other two timers, run
        /// on thread-pool threads.
        /// </summary>
        private System.Threading.Timer _hiddingTimer;
        /// <summary>
        /// Periodic one-second timer that drives SecondsLeftCountDown during a Test countdown.
        /// </summary>
        private System.Threading.Timer _countDownTimer;
        /// <summary>
        /// One-shot timer shared by Activate's delayed subscription and the automatic move from
        /// Vibrate to Explanation; each callback disposes it and clears the field.
        /// </summary>
        private System.Threading.Timer _delayTimer;

        /// <summary>
        /// Page steps in forward order; Next advances one step and Back mostly goes one step back.
        /// </summary>
        private enum CoachVibrationsStep
        {
            Initial,
            Vibrate,
            Explanation,
            Customize,
            Test
        }

        /// <summary>
        /// Read by both commands and by PostureChangeDelegate to decide what an action or posture
        /// change does.
        /// </summary>
        private CoachVibrationsStep _currentStep;

        private readonly ISensorManager _sensorManager;
        private readonly ICoachVibrationsManager _coachVibrationsManager;

        public NewOnboardingCoachVibrationsViewModel(IAnalytics analytics,
            ISensorManager sensorManager,
            ICoachVibrationsManager coachVibrationsManager)
        {
            _analytics = analytics;
            _sensorManager = sensorManager;
            _coachVibrationsManager = coachVibrationsManager;
            CanInteract = true;
        }

        #region Private methods

        /// <summary>
        /// Disposes the Test loop timers first, so a running countdown can't swap images after the
        /// step changes; _delayTimer is left running. Then it derives every visibility from the
        /// step. For example, Customize shows the hollow image, slider and timer text, while Test
        /// shows the hollow image, fill colour and countdown text. The Next button stays hidden on
        /// Initial and Vibrate.
        /// </summary>
        private void SwitchDisplay(CoachVibrationsStep coachVibrationsStep)
        {
            if (_hiddingTimer!=null)
            {
                _hiddingTimer.Dispose();
                _hiddingTimer = null;
            }
            if (_countDownTimer != null)
            {
                _countDownTimer.Dispose();
                _countDownTimer = null;
            }
            
            ImageIntroVisibility = coachVibrationsStep == CoachVibrationsStep.Initial ? Visibility.Visible : Visibility.Hidden;
            ImageHollowVisibility = coachVibrationsStep == CoachVibrationsStep.Customize || coachVibrationsStep == CoachVibrationsStep.Test ? Visibility.Visible : Visibility.Hidden;
            ImageBuzzVisibility = coachVibrationsStep == CoachVibrationsStep.Vibrate ? Visibility.Visible : Visibility.Hidden;
            ImageWithOrangeLightningVisibility = coachVibrationsStep == CoachVibrationsStep.Explanation ? Visibility.Visible : Visibility.Hidden;
            SliderVisibility = coachVibrationsStep == CoachVibrationsStep.Customize ? Visibility.Visible : Visibility.Hidden;
            NextButtonVisibility = coachVibrationsStep == CoachVibrationsStep.Initial || coachVibrationsStep == CoachVibrationsStep.Vibrate ? Visibility.Hidden : Visibility.Visible;
            TimerTextVisibility = coachVibrationsStep == CoachVibrationsStep.Customize ? Visibility.Visible : Visibility.Hidden;
            FillColorVisibility = coachVibrationsStep == CoachVibrationsStep.Test ? Visibility.Visible : Visibility.Hidden;
            CountDownTextVisibility = coachVibrationsStep == CoachVibrationsStep.Test ? Visibility.Visible : Visibility.Hidden;

            // Sets texts and sends an analytics page event for each step except Explanation.
            // Initial and Vibrate leave NextButtonText alone because the button is hidden there.
            switch (coachVibrationsStep)
            {
                case CoachVibrationsStep.Initial:
                    _analytics.Page(AnalyticsPageEventsType.OnboardingCoachVibration);
                    SubTitle = Resources.CoachVibrationsTitle;
                    SubText = Resources.CoachVibrationsSlouchText;
                    break;

                case CoachVibrationsStep.Vibrate:
                    _analytics.Page(AnalyticsPageEventsType.OnboardingCoachVibrationsDemo);
                    SubTitle = Resources.CoachVibrationsTitle;
                    SubText = Resources.CoachVibrationsSlouchText;
                    break;

                case CoachVibrationsStep.Explanation:
                    SubTitle = Resources.CoachVibrationsTitle;
                    SubText = Resources.CoachVibrationsGetText;
                    NextButtonText = Properties.Resources.GotIt;
                    break;

                case CoachVibrationsStep.Customize:
                    _analytics.Page(AnalyticsPageEventsType.OnboardingCoachVibrationCustomize);
                    SubTitle = Resources.CoachVibrationsCustomizeTitle;
                    // The Customize text is built from the current SecondsBeforeVibrate instead of
                    // a fixed resource.
                    RefreshCustomizeText();
                    NextButtonText = Properties.Resources.Test;
                    break;

                case CoachVibrationsStep.Test:
                    _analytics.Page(AnalyticsPageEventsType.OnboardingCoachVibrationTest);
                    SubTitle = Resources.CoachVibrationsTestTitle;
                    SubText = Resources.CoachVibrationsTestText;
                    NextButtonText = Properties.Resources.SaveAndContinue;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Shows delays under 60 as seconds and others as whole minutes by integer division, adding
        /// "s" when the count is above 1. For example, 45 gives "45 seconds", 1 gives "1 second",
        /// 120 gives "2 minutes" and 90 gives "1 minute". Because the SecondsBeforeVibrate setter
        /// calls this, any change to the delay rewrites SubText whatever the current step is.
        /// </summary>
        private void RefreshCustomizeText()
        {
            var durationTime = _secondsBeforeVibrate < 60 ? _secondsBeforeVibrate : _secondsBeforeVibrate/60;
            var durationPeriod = string.Format("{0}{1}", _secondsBeforeVibrate < 60 ? "second" : "minute",
                durationTime > 1 ? "s" : string.Empty);
            var duration = string.Format("{0} {1}", durationTime, durationPeriod);

            SubText = string.Format(Resources.CoachVibrationsCustomizeText, duration);
        }

        /// <summary>
        /// Runs one Test cycle. It starts the view's hiding animation over the chosen delay, counts
        /// SecondsLeftCountDown down each second, and after the delay shows the buzz image and
        /// buzzes the sensor. After BuzzLengthSeconds it restores the images and calls itself, so
        /// the cycle repeats until a timer is disposed. For example, with 120 the sensor buzzes 120
        /// s after the start and a new 120 s cycle begins at about 121 s.
        /// </summary>
        private void StartHidingAnimation()
        {
            // Returns without starting any timer when there is no running WPF application.
            if (Application.Current == null) return;

            // The message to the view is sent on the UI thread, because this method is also
            // reached from a timer callback on a thread-pool thread.
            Application.Current.Dispatcher.Invoke(() => { 
                Messenger.Default.Send<HiddenRectangleAnimationInfo, NewOnboardingCoachVibrationsView>(new HiddenRectangleAnimationInfo() { AnimationDurationSeconds = SecondsBeforeVibrate}); 
            });

            SecondsLeftCountDown = SecondsBeforeVibrate;

            if (_countDownTimer != null)
            {
                _countDownTimer.Dispose();
                _countDownTimer = null;
            }
            // The first tick comes one second after the start and repeats every second until the
            // timer is disposed.
            _countDownTimer = new System.Threading.Timer(state =>
            {
                SecondsLeftCountDown--;
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

            if (_hiddingTimer!=null)
            {
                _hiddingTimer.Dispose();
                _hiddingTimer = null;
            }
            _hiddingTimer = new System.Threading.Timer(state =>
            {
                ImageHollowVisibility = Visibility.Hidden;
                FillColorVisibility = Visibility.Hidden;
                CountDownTextVisibility = Visibility.Hidden;
                ImageBuzzVisibility = Visibility.Visible;

                _sensorManager.BuzzSensor();

                // The callback disposes the timer that is running it before the field takes the
                // buzz-length timer.
                if (_hiddingTimer != null)
                {
                    _hiddingTimer.Dispose();
                    _hiddingTimer = null;
                }
                _hiddingTimer = new System.Threading.Timer(state2 =>
                {
                    ImageBuzzVisibility = Visibility.Hidden;
                    ImageHollowVisibility = Visibility.Visible;
                    FillColorVisibility = Visibility.Visible;
                    CountDownTextVisibility = Visibility.Visible;

                    if (_hiddingTimer != null)
                    {
                        _hiddingTimer.Dispose();
                        _hiddingTimer = null;
                    }

                    // Restarts the cycle, which resets SecondsLeftCountDown and replaces both
                    // timers.
                    StartHidingAnimation();
                }, null, TimeSpan.FromSeconds(BuzzLengthSeconds), System.Threading.Timeout.InfiniteTimeSpan);
            }, null, TimeSpan.FromSeconds(SecondsBeforeVibrate), System.Threading.Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Stops the Test loop and puts the view back to its waiting state. It sends the view an
        /// animation with zero duration and shows the full delay again with the hollow image. It
        /// runs when posture returns to Fine during Test, before entering Test from Customize, and
        /// when going back from Customize. Clearing _countDownInProgress lets the next slouch start
        /// a new countdown.
        /// </summary>
        private void ResetCountDown()
        {
            _countDownInProgress = false;

            if (_countDownTimer != null)
            {
                _countDownTimer.Dispose();
                _countDownTimer = null;
            }

            if (_hiddingTimer != null)
            {
                _hiddingTimer.Dispose();
                _hiddingTimer = null;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                Messenger.Default.Send<HiddenRectangleAnimationInfo, NewOnboardingCoachVibrationsView>(new HiddenRectangleAnimationInfo() { AnimationDurationSeconds = 0 });
            });
            SecondsLeftCountDown = SecondsBeforeVibrate;
            ImageBuzzVisibility = Visibility.Hidden;
            ImageHollowVisibility = Visibility.Visible;
            FillColorVisibility = Visibility.Visible;
            CountDownTextVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Handles posture notifications that Activate subscribes. Hunched on Initial buzzes the
        /// sensor, shows Vibrate and then moves to Explanation one second later without a button
        /// press. Hunched on Test starts the countdown once. Fine on Test resets it, and other step
        /// and posture pairs are ignored.
        /// </summary>
        private void PostureChangeDelegate(PostureState postureState)
        {
            switch (postureState)
            {
                case PostureState.Hunched:

                    switch (_currentStep)
                    {
                        case CoachVibrationsStep.Initial:
                            _sensorManager.BuzzSensor();
                            _currentStep = CoachVibrationsStep.Vibrate;
                            SwitchDisplay(_currentStep);
                            // Reuses _delayTimer; its callback clears the field so CleanUp won't
                            // dispose it twice.
                            _delayTimer = new System.Threading.Timer(state =>
                            {
                                _currentStep = CoachVibrationsStep.Explanation;
                                SwitchDisplay(_currentStep);

                                if (_delayTimer != null)
                                {
                                    _delayTimer.Dispose();
                                    _delayTimer = null;
                                }
                            }, null, TimeSpan.FromSeconds(1), System.Threading.Timeout.InfiniteTimeSpan);
                            break;
                        case CoachVibrationsStep.Test:

                            if (!_countDownInProgress)
                            {
                                _countDownInProgress = true;
                                StartHidingAnimation();
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                case PostureState.Fine:
                    if (_currentStep == CoachVibrationsStep.Test)
                    {
                        ResetCountDown();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Enables coach vibrations and writes the chosen delay into both the delay and its buffer.
        /// All three properties must be set before SendCurrentValuesToSensor pushes them.
        /// </summary>
        private void SaveValuesToSensor()
        {
            _coachVibrationsManager.IsCoachVibrationsEnabled = true;
            _coachVibrationsManager.SecondsBeforeVibrate = SecondsBeforeVibrate;
            _coachVibrationsManager.SecondsBeforeVibrateBuffer = SecondsBeforeVibrate;
            _coachVibrationsManager.SendCurrentValuesToSensor();
        }

        #endregion

        #region Properties

        public bool CanInteract
        {
            get { return _canInteract; }
            set
            {
                if (value.Equals(_canInteract)) return;
                _canInteract = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Disposes all three timers, including _delayTimer, which SwitchDisplay leaves running. It
        /// unsubscribes the same method that Activate subscribed. It runs before every navigation
        /// away from the page.
        /// </summary>
        private void CleanUp()
        {
            if (_hiddingTimer != null)
            {
                _hiddingTimer.Dispose();
                _hiddingTimer = null;
            }
            if (_countDownTimer != null)
            {
                _countDownTimer.Dispose();
                _countDownTimer = null;
            }
            if (_delayTimer != null)
            {
                _delayTimer.Dispose();
                _delayTimer = null;
            }

            _sensorManager.UnsubscribeFromPostureChangeNotifications(PostureChangeDelegate);
        }

        #region Commands

        /// <summary>
        /// Lazily created once. From Initial it buzzes the sensor and shows Vibrate, but unlike the
        /// posture path it sets no timer, so leaving Vibrate takes another Next.
        /// </summary>
        public RelayCommand NextCommand
        {
            get
            {
                return _nextCommand ?? (_nextCommand = new RelayCommand(() =>
                {
                    switch (_currentStep)
                    {
                        case CoachVibrationsStep.Initial:
                            _sensorManager.BuzzSensor();
                            _currentStep = CoachVibrationsStep.Vibrate;
                            SwitchDisplay(_currentStep);
                            break;
                        case CoachVibrationsStep.Vibrate:
                            _currentStep = CoachVibrationsStep.Explanation;
                            SwitchDisplay(_currentStep);
                            break;
                        case CoachVibrationsStep.Explanation:
                            _currentStep = CoachVibrationsStep.Customize;
                            SwitchDisplay(_currentStep);
                            break;

                        case CoachVibrationsStep.Customize:
                            // Clears any earlier countdown state and shows the full newly chosen
                            // delay before the Test step appears.
                            ResetCountDown();
                            _currentStep = CoachVibrationsStep.Test;
                            SwitchDisplay(_currentStep);
                            break;

                        case CoachVibrationsStep.Test:
                            // Timers are stopped and the subscription removed before saving and
                            // navigating, so no callback buzzes after the page is left.
                            CleanUp();
                            SaveValuesToSensor();
                            Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation()
                            {
                                OnboardingNavigationType = NewOnboardingNavigationType.FinalTouches,
                                TransitionType = TransitionType.Slide
                            });
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                }, () => CanInteract));
            }
        }

        /// <summary>
        /// Leaves for the Wear page from Initial or Vibrate; Explanation goes straight back to
        /// Initial, skipping Vibrate. Going from Test to Customize has SwitchDisplay stop the loop
        /// timers, and the Next press from Customize resets the countdown state.
        /// </summary>
        public RelayCommand BackCommand
        {
            get
            {
                return _backCommand ?? (_backCommand = new RelayCommand(() =>
                {
                    switch (_currentStep)
                    {
                        case CoachVibrationsStep.Initial:
                        case CoachVibrationsStep.Vibrate:
                            CleanUp();
                            Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation()
                            {
                                OnboardingNavigationType = NewOnboardingNavigationType.Wear,
                                TransitionType = TransitionType.SlideReverse
                            });
                            break;
                        case CoachVibrationsStep.Explanation:
                            _currentStep = CoachVibrationsStep.Initial;
                            SwitchDisplay(_currentStep);
                            break;

                        case CoachVibrationsStep.Customize:
                            ResetCountDown();
                            _currentStep = CoachVibrationsStep.Explanation;
                            SwitchDisplay(_currentStep);
                            break;

                        case CoachVibrationsStep.Test:
                            _currentStep = CoachVibrationsStep.Customize;
                            SwitchDisplay(_currentStep);
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }, () => CanInteract));
            }
        }

        #endregion

        public string SubTitle
        {
            get { return _subTitle; }
            set
            {
                if (value == _subTitle) return;
                _subTitle = value;
                OnPropertyChanged();
            }
        }

        public string SubText
        {
            get { return _subText; }
            set
            {
                if (value == _subText) return;
                _subText = value;
                OnPropertyChanged();
            }
        }

        public string NextButtonText
        {
            get { return _nextButtonText; }
            set
            {
                if (value == _nextButtonText) return;
                _nextButtonText = value;
                OnPropertyChanged();
            }
        }

        public Visibility NextButtonVisibility
        {
            get { return _nextButtonVisibility; }
            set
            {
                if (value == _nextButtonVisibility) return;
                _nextButtonVisibility = value;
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

        public Visibility ImageIntroVisibility
        {
            get { return _imageIntroVisibility; }
            set
            {
                if (value == _imageIntroVisibility) return;
                _imageIntroVisibility = value;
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

        public Visibility ImageWithOrangeLightningVisibility
        {
            get { return _imageWithOrangeLightningVisibility; }
            set
            {
                if (value == _imageWithOrangeLightningVisibility) return;
                _imageWithOrangeLightningVisibility = value;
                OnPropertyChanged();
            }
        }

        public Visibility SliderVisibility
        {
            get { return _sliderVisibility; }
            set
            {
                if (value == _sliderVisibility) return;
                _sliderVisibility = value;
                OnPropertyChanged();
            }
        }

        public Visibility TimerTextVisibility
        {
            get { return _timerTextVisibility; }
            set
            {
                if (value == _timerTextVisibility) return;
                _timerTextVisibility = value;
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
        /// Every change, including the default set by Activate, also rebuilds the customize text in
        /// SubText.
        /// </summary>
        public int SecondsBeforeVibrate
        {
            get { return _secondsBeforeVibrate; }
            set
            {
                if (value == _secondsBeforeVibrate) return;
                _secondsBeforeVibrate = value;
                OnPropertyChanged();
                RefreshCustomizeText();
            }
        }

        /// <summary>
        /// Also set from the countdown timer's thread-pool callback, so PropertyChanged can be
        /// raised off the UI thread.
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

        public int HiddingRectangleHeight
        {
            get { return _hiddingRectangleHeight; }
            set
            {
                if (value == _hiddingRectangleHeight) return;
                _hiddingRectangleHeight = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region OnpropertyChangd event handler

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the handler to a local first, so an unsubscribe between the null check and the
        /// call can't leave a null to invoke. CallerMemberName fills in the calling property's
        /// name.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Base class overrides

        /// <summary>
        /// Ends any earlier buzzer session, then schedules the posture subscription after
        /// SecondsBeforeListeningToSlouch. It restores the default delay, so a value chosen on an
        /// earlier visit is not kept. SwitchDisplay must follow the delay assignment, because the
        /// setter writes the customize text into SubText and Initial's text has to replace it.
        /// </summary>
        public override void Activate(bool fromPopup = false)
        {
            _sensorManager.KillBuzzerSession();
            _delayTimer = new System.Threading.Timer(state =>
            {
                _sensorManager.SubscribeForPostureChangeNotifications(PostureChangeDelegate);

                if (_delayTimer != null)
                {
                    _delayTimer.Dispose();
                    _delayTimer = null;
                }
            }, null, TimeSpan.FromSeconds(SecondsBeforeListeningToSlouch), System.Threading.Timeout.InfiniteTimeSpan);

            SecondsBeforeVibrate = SecondsBeforeVibrateDefault;
            _currentStep = CoachVibrationsStep.Initial;
            SwitchDisplay(_currentStep);
        }

        #endregion
    }
}
