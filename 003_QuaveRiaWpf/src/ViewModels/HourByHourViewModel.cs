/*
 * Shows one day's hour-by-hour posture and activity levels for the orbs currently held by the orb
 * manager. The feed is fetched on Activate and again whenever a NotificationMessage arrives, and
 * each callback's result replaces HourByHourFeed. Activate also sends false to MainMenuViewModel.
 * The close command navigates back to the Main screen.
 */
namespace QuaveRia.Wpf.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using log4net;
    using Wpf.Annotations;
    using Wpf.Enums;
    using Core.Contracts;
    using Core.Enums;
    using Core.Models;

    public class HourByHourViewModel : MainNavigationBaseViewModel, INotifyPropertyChanged
    {
        private readonly ILog _log;
        private readonly IOrbsManager _orbManager;
        private RelayCommand _closeCommand;
        /// <summary>
        /// Kept sorted by its int key; each value pairs a posture level with an activity level.
        /// </summary>
        private SortedDictionary<int, Tuple<PostureLevelType, ActivityLevelType>> _hourByHourFeed;

        public HourByHourViewModel(IOrbsManager orbManager)
        {
            _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
            _orbManager = orbManager;

            // The message content is unused; any NotificationMessage triggers a fresh request,
            // even while this screen is not active.
            Messenger.Default.Register<NotificationMessage>(this, (message) =>
            {
                _orbManager.RequestDailyHourlyDataForCurrentOrbs((feed) =>
                {
                    HourByHourFeed = feed;
                });
            });
        }

        public SortedDictionary<int, Tuple<PostureLevelType, ActivityLevelType>> HourByHourFeed
        {
            get { return _hourByHourFeed; }
            set
            {
                // SortedDictionary does not override Equals, so this compares references. Passing
                // the same instance again raises nothing, but a new instance with identical
                // contents still raises PropertyChanged.
                if ( Equals(value, _hourByHourFeed) ) {
                    return;
                }

                _hourByHourFeed = value;
                OnPropertyChanged(nameof(HourByHourFeed));
            }
        }

        public RelayCommand CloseCommand
        {
            get
            {
                return _closeCommand ?? (_closeCommand = new RelayCommand(() =>
                {
                    Messenger.Default.Send<MainNavigationType, MainWindowViewModel>(MainNavigationType.Main);
                }));
            }
        }

        public override void Activate()
        {
            // Logs the date of the current orbs so each request can be matched to the day it
            // covers.
            _log.DebugFormat("HourByHourViewModel.Activate, Requesting->RequestDailyHourlyDataForCurrentOrbs(), CurrentOrb Data:{0}", _orbManager.CurrentOrbs.Date.ToShortDateString());

            Messenger.Default.Send<bool, MainMenuViewModel>(false);

            _orbManager.RequestDailyHourlyDataForCurrentOrbs((feed) =>
            {
                HourByHourFeed = feed;
            });   
        }

        /// <summary>
        /// Nothing is unsubscribed here; the messenger registration made in the constructor stays
        /// in effect after leaving.
        /// </summary>
        public override void Leave()
        {
        }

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
