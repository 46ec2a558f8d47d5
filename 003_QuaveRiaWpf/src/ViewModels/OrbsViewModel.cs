/*
 * Holds the state behind the posture and activity orbs and switches the display between a
 * qualitative and a quantitative view. Each property raises PropertyChanged only when its value
 * really changes. SwitchViewCommand flips the two visibility properties as a pair, tells
 * MainViewModel which view is now shown through the MvvmLight messenger, and records the switch
 * with the analytics service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Animation;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using TalleRix.Core;
using static TalleRix.Core.LBSensor;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Core;
using QuaveRia.Core.Contracts;
using log4net;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Models;

namespace QuaveRia.Wpf.ViewModels
{
    public class OrbsViewModel : INotifyPropertyChanged
    {
        #region Private Fields
        private readonly ISensorManager _sensorManager;
        private readonly ILog _log;
        private bool _canInteract;
        private readonly IDialog _dialog;
        private readonly ICurrentUserManager _currentUserManager;
        private readonly IAnalytics _analytics;
        private PostureOrb _postureOrb;
        private ActivityOrb _activityOrb;
        private Visibility _quantitativeVisibility;
        private Visibility _qualitativeVisibility;
        private RelayCommand _switchCommand;
        #endregion

        #region Constructors
        /// <summary>
        /// The injected services are only stored here; CanInteract starts as true so
        /// SwitchViewCommand can execute as soon as a view binds to it.
        /// </summary>
        public OrbsViewModel(ISensorManager sensorManager, IDialog dialog, ICurrentUserManager currentUserManager, IAnalytics analytics)
        {
            _sensorManager = sensorManager;
            _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            _dialog = dialog;
            _currentUserManager = currentUserManager;
            _analytics = analytics;
            CanInteract = true;
        }
        #endregion

       #region Public Fields

        public PostureOrb PostureOrb
        {
            get { return _postureOrb; }
            set
            {
                // Equals here is the static object.Equals, which copes with a null value or a null
                // field, so assigning null twice raises no second notification.
                if (Equals(value, _postureOrb)) return;
                _postureOrb = value;
                OnPropertyChanged();
            }
        }

        public ActivityOrb ActivityOrb
        {
            get { return _activityOrb; }
            set
            {
                if (Equals(value, _activityOrb)) return;
                _activityOrb = value;
                OnPropertyChanged();
            }
        }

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
        /// Visibility.Visible is the enum's zero value, so until something assigns them, both this
        /// and QuantitativeVisibility read as Visible.
        /// </summary>
        public Visibility QualitativeVisibility
        {
            get { return _qualitativeVisibility; }
            set
            {
                if (value.Equals(_qualitativeVisibility)) return;
                _qualitativeVisibility = value;
                OnPropertyChanged();
            }
        }

        public Visibility QuantitativeVisibility
        {
            get { return _quantitativeVisibility; }
            set
            {
                if (value.Equals(_quantitativeVisibility)) return;
                _quantitativeVisibility = value;
                OnPropertyChanged();
            }
        }

        public RelayCommand SwitchViewCommand
        {
            // The command is created on first read and cached, so every binding shares one
            // instance; its can-execute check reads CanInteract each time it is evaluated.
            get { return _switchCommand ?? (_switchCommand = new RelayCommand(() =>
            {
                // Only the qualitative flag is tested: with both flags at their default Visible,
                // the first execution collapses the qualitative view and shows the quantitative
                // one.
                if (QualitativeVisibility == Visibility.Visible)
                {
                    QualitativeVisibility = Visibility.Collapsed;
                    QuantitativeVisibility = Visibility.Visible;
                    // The second type argument limits delivery to recipients registered as
                    // MainViewModel.
                    Messenger.Default.Send<OrbViewType, MainViewModel>(OrbViewType.Quantitative);
                }
                else
                {
                    QualitativeVisibility = Visibility.Visible;
                    QuantitativeVisibility = Visibility.Collapsed;
                    Messenger.Default.Send<OrbViewType, MainViewModel>(OrbViewType.Qualitative);
                }

                        // The result is read after the toggle, so it names the view now shown, not
                        // the one just left.
                        _analytics.Track(AnalyticsTrackEventsType.ClickToChangeView, new Dictionary<string, object>
                        {
                            {"Result", QualitativeVisibility == Visibility.Visible ? "Qualitative" : "Quantitative"}
                        });
                            }, () => CanInteract)); }
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null reference.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
