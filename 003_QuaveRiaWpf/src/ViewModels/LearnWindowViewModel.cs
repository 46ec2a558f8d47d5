/*
 * Runs a slide-show tutorial from the resource images found under "/learn/". Init loads and
 * prefixes the slide keys, shows the first slide, resets the buttons and logs a page view. It runs
 * at construction and again for every NotificationMessage sent here. Previous and Next move one
 * shared index through the slides, updating CurrentImage, the button widths and the button
 * visibilities. TrackAnalytics logs a page view for each slide reached. Next on the last slide, or
 * Init finding no slides, sends an empty NotificationMessage to LearnWindow.
 */
namespace QuaveRia.Wpf.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using log4net;
    using Annotations;
    using Wpf.Helpers;
    using Wpf.Windows;
    using Core.Contracts;
    using Core.Enums;

    public class LearnWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Slide keys in display order; after a successful Init each one is prefixed with "/".
        /// </summary>
        private string[] _images;
        private string _currentImage;
        private int _previousButtonWidth;
        private int _nextButtonWidth;
        /// <summary>
        /// Index of the shown slide in _images. Only Init, PreviousCommand and NextCommand change
        /// it, and with at least one slide it stays between 0 and Length - 1.
        /// </summary>
        private int _currentImageNumber;
        private Visibility _previousButtonVisibility;
        private Visibility _nextButtonVisibility;
        private readonly ILog _log;
        private RelayCommand _previousCommand;
        private RelayCommand _nextCommand;
        private readonly IAnalytics _analytics;

        public LearnWindowViewModel (IAnalytics analytics)
        {
            _analytics = analytics;

            _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

            Init();

            Messenger.Default.Register<NotificationMessage>(this, (msg) =>
            {
                Init();
            });
        }

        public void Init()
        {
            _images = ResourcesHelper.GetResourceNames("/learn/");

            // With no slides, an error is logged and the window is sent the close message. Every
            // field except _images keeps its earlier value.
            if ( _images == null || _images.Length == 0 ) {
                _log.ErrorFormat("No Images found for the Learn/Teaching popup window");
                Messenger.Default.Send<NotificationMessage, LearnWindow>(new NotificationMessage(string.Empty));
                return;
            }

            // The slides are bound to an Image in the window, which resolves a relative key against
            // the window's own XAML; from the assembly root, each key names its slide.
            _images = _images.Select(image => "/" + image).ToArray();

            // Init always restarts at the first slide, even when it is re-run while a later slide
            // is showing.
            _currentImageNumber = 0;
            // This goes through the setter, so a CurrentImage change is raised when the slide
            // differs.
            CurrentImage = _images[0];
            // First-slide layout: Previous is collapsed at zero width and Next gets 252.
            // PreviousCommand restores these same values on reaching index 0.
            PreviousButtonWidth = 0;
            NextButtonWidth = 252;
            PreviousButtonVisibility = Visibility.Collapsed;
            NextButtonVisibility = Visibility.Visible;

            // Logs the first slide's page view; since Init re-runs on each NotificationMessage,
            // each re-run logs LearnSit again.
            TrackAnalytics();
        }

        #region Bindings

        public string CurrentImage
        {
            get { return _currentImage; }
            set
            {
                // Every setter here returns early on an unchanged value, so bindings are only
                // notified of real changes.
                if ( value.Equals(_currentImage) ) {
                    return;
                }
                _currentImage = value;
                OnPropertyChanged(nameof(CurrentImage));
            }
        }

        public int PreviousButtonWidth
        {
            get { return _previousButtonWidth; }
            set
            {
                if ( value.Equals(_previousButtonWidth) ) {
                    return;
                }
                _previousButtonWidth = value;
                OnPropertyChanged(nameof(PreviousButtonWidth));
            }
        }

        public int NextButtonWidth
        {
            get { return _nextButtonWidth; }
            set
            {
                if ( value.Equals(_nextButtonWidth) ) {
                    return;
                }
                _nextButtonWidth = value;
                OnPropertyChanged(nameof(NextButtonWidth));
            }
        }

        public Visibility PreviousButtonVisibility
        {
            get { return _previousButtonVisibility; }
            set
            {
                if ( value.Equals(_previousButtonVisibility) ) {
                    return;
                }
                _previousButtonVisibility = value;
                OnPropertyChanged(nameof(PreviousButtonVisibility));
            }
        }

        public Visibility NextButtonVisibility
        {
            get { return _nextButtonVisibility; }
            set
            {
                if ( value.Equals(_nextButtonVisibility) ) {
                    return;
                }
                _nextButtonVisibility = value;
                OnPropertyChanged(nameof(NextButtonVisibility));
            }
        }

        public RelayCommand PreviousCommand
        {
            get
            {
                return _previousCommand ?? (_previousCommand = new RelayCommand(() =>
                {
                    // Steps back only when not already on the first slide; the button layout below
                    // is reapplied either way.
                    if ( _currentImageNumber > 0 ) {
                        _currentImageNumber--;
                        CurrentImage = _images[_currentImageNumber];
                        TrackAnalytics();
                    }

                    // Landing on slide 0 restores Init's first-slide layout. Any other index shows
                    // both buttons at the AppConstants widths.
                    if  ( _currentImageNumber == 0 ) {
                        PreviousButtonWidth = 0;
                        NextButtonWidth = 252;
                        PreviousButtonVisibility = Visibility.Collapsed;
                        NextButtonVisibility = Visibility.Visible;
                    } else {
                        PreviousButtonWidth = AppConstants.LearnPreviousButtonWidth;
                        NextButtonWidth = AppConstants.LearnNextButtonWidth;
                        PreviousButtonVisibility = Visibility.Visible;
                        NextButtonVisibility = Visibility.Visible;
                    }
                }));
            }
        }

        public RelayCommand NextCommand
        {
            get
            {
                return _nextCommand ?? (_nextCommand = new RelayCommand(() =>
                {
                    // Advances while a later slide exists. On the last slide the press instead
                    // sends the close message to LearnWindow and the index stays put; for example,
                    // with 9 slides, pressing Next at index 8 closes the window.
                    if ( _currentImageNumber < _images.Length - 1 ) {
                        _currentImageNumber++;
                        CurrentImage = _images[_currentImageNumber];
                        TrackAnalytics();
                    } else {
                        Messenger.Default.Send<NotificationMessage, LearnWindow>(new NotificationMessage(string.Empty));
                    }
                    // Applied after every press, including the closing one. After any forward step
                    // the index is at least 1, so both buttons are shown.
                    PreviousButtonWidth = AppConstants.LearnPreviousButtonWidth;
                    NextButtonWidth = AppConstants.LearnNextButtonWidth;
                    PreviousButtonVisibility = Visibility.Visible;
                    NextButtonVisibility = Visibility.Visible;
                }));
            }
        }

        private void TrackAnalytics()
        {
            // Indexes 0 to 8 each map to one page event; for example, index 3 logs LearnReminders.
            // Any higher index logs nothing.
            switch ( _currentImageNumber ) {
                case 0:
                    _analytics.Page(AnalyticsPageEventsType.LearnSit);
                    break;
                case 1:
                    _analytics.Page(AnalyticsPageEventsType.LearnHydrate);
                    break;
                case 2:
                    _analytics.Page(AnalyticsPageEventsType.LearnStand);
                    break;
                case 3:
                    _analytics.Page(AnalyticsPageEventsType.LearnReminders);
                    break;
                case 4:
                    _analytics.Page(AnalyticsPageEventsType.LearnMoveAround);
                    break;
                case 5:
                    _analytics.Page(AnalyticsPageEventsType.LearnAfternoonSlump);
                    break;
                case 6:
                    _analytics.Page(AnalyticsPageEventsType.LearnTracking);
                    break;
                case 7:
                    _analytics.Page(AnalyticsPageEventsType.LearnCoach);
                    break;
                case 8:
                    _analytics.Page(AnalyticsPageEventsType.LearnChallenge);
                    break;
            }
        }

        #endregion

        #region boilerplate

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if ( handler != null ) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
