/*
 * Runs the main orbs screen: it shows one day's posture and activity orbs and slides between days.
 * It does this with two OrbsViewModel instances. SetNewOrb loads the target day into the
 * off-screen one, and NavigateTo swaps the two, sets the slide direction and requests arc
 * animations. The constructor subscribes to orbs-manager and coach-manager events and registers
 * MvvmLight messenger handlers, then calls Init. The bool handler saves or restores today's orbs,
 * and Init triggers the restore through the messenger. Per-user goals and last sync times are kept
 * in application settings as delimited strings keyed by the current user's email.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Impls;
using QuaveRia.Core.Models;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Wpf.Properties;
using log4net;
using QuaveRia.Core.Helpers;

namespace QuaveRia.Wpf.ViewModels
{
    /// <summary>
    /// Besides the messenger, it also raises its own PropertyChanged, which the bound view reads
    /// for transition, visibility and the current sub view model.
    /// </summary>
    public class MainViewModel : MainNavigationBaseViewModel, INotifyPropertyChanged
    {
        private readonly ILog _log;

        /// <summary>
        /// Gates both navigation commands. It is cleared while an animation runs.
        /// </summary>
        private bool _canInteract;

        private readonly IDialog _dialog;

        private readonly ICurrentUserManager _currentUserManager;
        private readonly IOrbsManager _orbsManager;
        private readonly ICoachManager _coachManager;
        private readonly ISyncController _syncController;
        private readonly IAnalytics _analytics;
        private TransitionType _transitionType;
        /// <summary>
        /// The orbs view model currently on screen. The other instance waits in
        /// _offScreenSubViewModel, and the two trade places on each navigation.
        /// </summary>
        private OrbsViewModel _currentView;

        private RelayCommand _previousCommand;
        private RelayCommand _nextCommand;

        private bool _isAnimationRunning;

        private Visibility _isNextNavigationAvailable;
        private Visibility _isPreviousNavigationAvailable;

        /// <summary>
        /// Receives the next day's orbs before NavigateTo swaps it onto the screen.
        /// </summary>
        private OrbsViewModel _offScreenSubViewModel;

        /// <summary>
        /// Holding the timer in a field keeps it reachable until its callback runs and disposes it.
        /// </summary>
        private Timer _coachingSessionStoppedTimer;

        /// <summary>
        /// Each handler below is attached once per instance. Init runs at the end, after the bool
        /// handler is registered, so the saved-orbs load it sends has a recipient.
        /// </summary>
        public MainViewModel(IDialog dialog, ICurrentUserManager currentUserManager, IOrbsManager orbsManager, ICoachManager coachManager, ISyncController syncController, IAnalytics analytics)
        {
            _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

            _dialog = dialog;

            _currentUserManager = currentUserManager;
            _orbsManager = orbsManager;
            _coachManager = coachManager;
            _syncController = syncController;
            _analytics = analytics;

            // The message is shown from a one-shot timer 500 ms later rather than inline. The
            // one-hour period never repeats, because the callback disposes the timer the first
            // time it fires.
            _coachManager.CoachingStoppedFirmwareUpdatingNotification += (sender, args) =>
            {
                Timer timer = null;
                _coachingSessionStoppedTimer = timer = new Timer(state =>
                {
                    _dialog.ShowMessage(Resources.FirmwareUpdateInProgressText, Resources.FirmwareUpdateInProgressTitle);

                    timer.Dispose();
                    // The field is cleared only if it still points to this timer, so a newer timer
                    // started by a later notification is left in place.
                    Interlocked.CompareExchange(ref _coachingSessionStoppedTimer, null, timer);
                }, null, new TimeSpan(0,0,0,0,500), new TimeSpan(1, 0, 0));
            };

            _orbsManager.LastSyncedTimeChanged += (sender, time) =>
            {
                SaveLastSync(time);
                //new last sync value, update menu header
                Messenger.Default.Send<DateTime, MainMenuViewModel>(time);
            };

            _orbsManager.GoalsChanged += (sender, goals) =>
                                          {
                                              SaveCurrentUserGoals(goals);
                                          };

            // The tuple is split into two messages: Item1 is the text, and Item2 with Item3
            // describe the view type.
            _orbsManager.NotificationMessageChanged += (sender, tuple) =>
                                                            {
                                                                //send the notification message
                                                                Messenger.Default.Send<string, NotificationViewModel>(tuple.Item1);

                                                                //send the view type
                                                                Messenger.Default.Send<Tuple<int, NotificationMessageType>, NotificationViewModel>(new Tuple<int, NotificationMessageType>(tuple.Item2, tuple.Item3));
                                                            };

            // Live percentage updates animate only when today's orbs are on screen and no sync or
            // sync animation is running. In any other case the new value is not animated here.
            _orbsManager.TodayOrbsPercentageChanged += (sender, tuple) =>
            {
                //animate the orbs if today orbs are on screen, sec orbs are not animatiing, and sync is completed
                if (!CurrentSubViewModel.PostureOrb.IsTodayOrb || 
                    _syncController.IsSyncing || 
                    _syncController.AnimationInProgress)
                {
                    return;
                }

                // Any orb type other than Posture is sent as Activity. StartFromZero is false, so
                // the arc moves from its current value to the new one.
                Messenger.Default.Send(new OrbAnimationInfo
                {
                    OrbType = tuple.Item1 == OrbType.Posture ? OrbType.Posture : OrbType.Activity,
                    StartFromZero = false,
                    OrbArcAnimationType = OrbArcAnimationType.SlowWithEase,
                    PercentageValue = tuple.Item2,
                });
            };

            // Sending InitMessage re-runs the same setup the constructor ran, including reloading
            // saved orbs and goals.
            Messenger.Default.Register<InitMessage>(this, _ => Init());

            //save and load data form user settings
            Messenger.Default.Register<bool>(this, isSaving =>
            {
                //save and load data from user settings
                OrbsGroup todayOrbs = _orbsManager.TodayOrbs;
                // True saves today's orbs and the current user to settings, and false restores
                // them. Init sends false through Send<bool, MainViewModel>, so this handler
                // performs the load.
                PostureOrb postureOrb = todayOrbs.PostureOrb;
                ActivityOrb activityOrb = todayOrbs.ActivityOrb;

                //check if orbs are not null
                if (postureOrb == null || activityOrb == null)
                    return;

                //check if need to save the user data
                if (isSaving)
                {
                    //save today orbs
                    Settings.Default.CurrentOrbsData = string.Format(
                        "{0}@{1}@{2}",
                        DateTime.Now.Date,
                        postureOrb.GetSerializedString(),
                        activityOrb.GetSerializedString());

                    //save last current user
                    var currentUser = _currentUserManager.GetCurrentUser();
                    // The current user is written only when one exists. The orbs data above is
                    // saved regardless.
                    if (currentUser != null)
                        Settings.Default.CurrentUserData = CurrentUser.ToSerializedString(currentUser);
                            
                    //save data
                    Settings.Default.Save();

                    _log.DebugFormat("Today Orbs data saved locally date: {0} values:{1} ", DateTime.Now, Settings.Default.CurrentOrbsData);
                }
                else //load data
                {
                    //check for valid data
                    if (string.IsNullOrWhiteSpace(Settings.Default.CurrentOrbsData) || 
                        Settings.Default.CurrentOrbsData.Split('@').Length != 3)
                        return;

                    //parse the data
                    var data = Settings.Default.CurrentOrbsData.Split('@');

                    //try parsing date
                    DateTime dateTime;
                    // The date part was written with the current culture's default DateTime text,
                    // so it parses back only under a compatible culture. A failed parse skips the
                    // load.
                    if (!DateTime.TryParse(data[0], out dateTime))
                        return;
                        
                    //check if the data is of the same date
                    if (dateTime.Date != DateTime.Now.Date)
                        return;
                        
                    //load data
                    postureOrb.SetSerializedString(data[1]);
                    // Data saved on an earlier day is ignored, so only today's values are restored
                    // into the existing orb objects. Example: data saved yesterday with posture
                    // and activity values is dropped when the app starts today.
                    activityOrb.SetSerializedString(data[2]);

                    _log.DebugFormat("Today Orbs data loaded locally date: {0} values: {1}", DateTime.Now, Settings.Default.CurrentOrbsData);
                }
            });

            // The menu header follows the view type only when the manager's current orbs are
            // today's. For other days the header keeps the date text SetNewOrb sent. The view type
            // itself is stored in every case.
            Messenger.Default.Register<OrbViewType>(this, true, type =>
            {
                if (_orbsManager.CurrentOrbs.Date == DateTime.Today.Date)
                {
                    switch (type)
                    {
                        case OrbViewType.Qualitative:
                            Messenger.Default.Send<string, MainMenuViewModel>("THIS HOUR");
                            break;
                        case OrbViewType.Quantitative:
                            Messenger.Default.Send<string, MainMenuViewModel>("TODAY");
                            break;
                    }
                }
                
                _orbsManager.CurrentView = type;
            });

            // Any notification message brings the screen back to today's orbs with a forward
            // slide, unless today is already shown.
            Messenger.Default.Register<NotificationMessage>(this, true, type =>
            {
                if (_orbsManager.CurrentOrbs == _orbsManager.TodayOrbs)
                {
                    //we are on the today orbs, no need for navigation
                    return;
                }

                //we on non today orbs
                SetNewOrb(_orbsManager.GetTodayOrbsGroup());
                NavigateTo(new MainMenuNavigation { TransitionType = TransitionType.Slide });
            });

            // Routes orb navigation requests from other view models to the same methods the
            // Previous and Next commands use.
            Messenger.Default.Register<OrbNavigationType>(this, true, type =>
            {
                switch (type)
                {
                    case OrbNavigationType.PreviousOrb:
                        GoPreviousOrbs();
                        break;
                    case OrbNavigationType.NextOrb:
                        GoNextOrbs();
                        break;
                }

            });
            Init();
        }

        /// <summary>
        /// Order matters here. LastSyncedDate is set before SetTodayOrbs. The saved orbs are loaded
        /// next, and the stored goals are applied last, so they are written after the load.
        /// </summary>
        private void Init()
        {
            //set visibility values to false
            IsPreviousNavigationAvailable = Visibility.Hidden;
            IsNextNavigationAvailable = Visibility.Hidden;

            //init view model
            var viewModelLocator = Application.Current.Resources["ViewModelLocator"] as ViewModelLocator;
            // OrbsA and OrbsB come from the ViewModelLocator in application resources, and
            // together they form the current and off-screen pair.
            CurrentSubViewModel = viewModelLocator?.OrbsA;
            _offScreenSubViewModel = viewModelLocator?.OrbsB;

            CurrentTransition = TransitionType.SlideNoEasing;

            // Setting CanInteract also creates both commands lazily and refreshes their CanExecute
            // state.
            CanInteract = true;

            //check for last sync
            var lastSync = ExtractLastSync();

            //check if last sync was saved
            if (lastSync.HasValue)
            {
                _orbsManager.LastSyncedDate = lastSync.Value;
            }

            SetTodayOrbs();

            //load today orbs data saved locally
            Messenger.Default.Send<bool, MainViewModel>(false);

            //set correct goals to user
            var goals = GetCurrentUserGoals();
            _orbsManager.TodayOrbs.PostureOrb.GoalPostureHours = goals.Item1;
            _orbsManager.TodayOrbs.ActivityOrb.GoalSteps = goals.Item2;
        }


        /// <summary>
        /// Returns (posture goal, steps goal) for the current user's email. It falls back to the
        /// CoreConstants defaults when nothing is stored for that email.
        /// </summary>
        private Tuple<int, int> GetCurrentUserGoals()
        {
            var email = _currentUserManager.GetCurrentUser().Email;
            var goalsByUser = GetUsersGoals();
            if (goalsByUser.Count == 0 || !goalsByUser.ContainsKey(email))
            {
                return new Tuple<int, int>(CoreConstants.DefaultPostureGoal, CoreConstants.DefaultStepsGoal);
            }

            return goalsByUser[email];
        }

        /// <summary>
        /// Reads all stored goals, inserts or replaces the entry for the current email, and writes
        /// the whole set back, so other users' goals are kept.
        /// </summary>
        private void SaveCurrentUserGoals(Tuple<int, int> goals)
        {
            var email = _currentUserManager.GetCurrentUser().Email;
            var goalsByUserNames = GetUsersGoals();
            if (goalsByUserNames.ContainsKey(email))
            {
                goalsByUserNames[email] = goals;
            }
            else
            {
                goalsByUserNames.Add(email, goals);
            }

            SaveUsersGoals(goalsByUserNames);
        }

        //UsersGoals string structure: "email1|postureGoal1,activityGoal1;email2|postureGoal2,activityGoal2..."
        private Dictionary<string, Tuple<int, int>> GetUsersGoals()
        {
            // Entries need both a '|' and a ',' and two integer goals. Others are skipped
            // silently.
            var ret = new Dictionary<string, Tuple<int, int>>();
            var usersGoalsString = Settings.Default.GoalsByUsernames;
            if (string.IsNullOrWhiteSpace(usersGoalsString))
            {
                return ret;
            }
            var splitString = usersGoalsString.Split(';');
            foreach (var line in splitString)
            {
                if (line.Contains("|") && line.Contains(","))
                {
                    // Example: the entry "user|8,10000" gives key "user" with posture goal 8 and
                    // steps goal 10000.
                    var userNameAndValues = line.Split('|');
                    var goals = userNameAndValues[1].Split(',');
                    int postureGoal;
                    int activityGoal;
                    if (int.TryParse(goals[0], out postureGoal) && int.TryParse(goals[1], out activityGoal))
                    {
                        ret.Add(userNameAndValues[0], new Tuple<int, int>(postureGoal, activityGoal));
                    }

                }
            }

            return ret;
        }

        //UsersGoals string structure: "email1|postureGoal1,activityGoal1;email2|postureGoal2,activityGoal2..."
        private void SaveUsersGoals(Dictionary<string, Tuple<int, int>> usersGoals)
        {
            var usersGoalsString = string.Empty;
            foreach (var value in usersGoals)
            {
                // Each entry gets a trailing ';', trimmed once at the end. Example: two users give
                // "u1|8,10000;u2|6,8000". With no entries the result is an empty string.
                usersGoalsString += $"{value.Key}|{value.Value.Item1},{value.Value.Item2};";
            }
        
            usersGoalsString = usersGoalsString.TrimEnd(';');
        
            Settings.Default.GoalsByUsernames = usersGoalsString;
            Settings.Default.Save();
        }
        //LastSyncString structure: "email1|date1;email2|date2..."
        private Dictionary<string, DateTime> GetUsersLastSync()
        {
            var ret = new Dictionary<string, DateTime>();
            var lastSyncString = Settings.Default.LastSyncDateByUsernames;
            if (string.IsNullOrWhiteSpace(lastSyncString))
            {
                return ret;
            }
            var splitString = lastSyncString.Split(';');
            // Entries without a '|' are skipped. When an email appears more than once, only the
            // first valid entry is kept.
            foreach (var line in splitString.Where(line => line.Split('|').Count() > 1 && !ret.ContainsKey(line.Split('|')[0])))
            {
                DateTime syncTime;
                // The exact invariant-culture format matches what SaveUsersLastSync writes, so
                // values round-trip with millisecond precision. Entries in any other format are
                // dropped.
                if (DateTime.TryParseExact(line.Split('|')[1], "yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out syncTime))
                {
                    ret.Add(line.Split('|')[0], syncTime);
                }
            }

            return ret;
        }

        //LastSyncString structure: "email1|date1;email2|date2..."
        private void SaveUsersLastSync(Dictionary<string, DateTime> usersLastSync)
        {
            var usersLastSyncSrting = string.Empty;
            foreach (var value in usersLastSync)
            {
                // Written in the same format that GetUsersLastSync parses.
                usersLastSyncSrting += $@"{value.Key}|{value.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)};";
            }

            usersLastSyncSrting = usersLastSyncSrting.TrimEnd(';');

            Settings.Default.LastSyncDateByUsernames = usersLastSyncSrting;
            Settings.Default.Save();
        }

        /// <summary>
        /// Returns null when the current email is blank or has no stored sync time. Init then
        /// leaves LastSyncedDate unchanged.
        /// </summary>
        private DateTime? ExtractLastSync()
        {
            var lastSync = GetUsersLastSync();
            var email = _currentUserManager.GetCurrentUser().Email;
            if (string.IsNullOrWhiteSpace(email) || !lastSync.ContainsKey(email))
            {
                return null;
            }

            return lastSync[email];
        }

        /// <summary>
        /// Called from LastSyncedTimeChanged. It rewrites the full map with only the current user's
        /// entry replaced or added.
        /// </summary>
        private void SaveLastSync(DateTime lastSyncDate)
        {
            var lastSync = GetUsersLastSync();
            var email = _currentUserManager.GetCurrentUser().Email;
            if (lastSync.ContainsKey(email))
            {
                lastSync[email] = lastSyncDate;
            }
            else
            {
                lastSync.Add(email, lastSyncDate);
            }

            SaveUsersLastSync(lastSync);
        }

        /// <summary>
        /// Creates if required and sets today orbs,
        /// sets initial view to setresult posture activity orbs on page
        /// </summary>
        public void SetTodayOrbs()
        {
            // The view always resets to Quantitative, so the visibility lines below make the
            // quantitative layer visible and collapse the qualitative one.
            _orbsManager.CurrentView = OrbViewType.Quantitative;

            //set orbs to sub views
            CurrentSubViewModel.PostureOrb = _orbsManager.TodayOrbs.PostureOrb;
            CurrentSubViewModel.ActivityOrb = _orbsManager.TodayOrbs.ActivityOrb;

            //set correct visibility - what is not active shouldn't be drawn
            CurrentSubViewModel.QualitativeVisibility = _orbsManager.CurrentView == OrbViewType.Qualitative ? Visibility.Visible : Visibility.Collapsed;
            CurrentSubViewModel.QuantitativeVisibility = _orbsManager.CurrentView == OrbViewType.Quantitative ? Visibility.Visible : Visibility.Collapsed;

            // Tells the sync controller that today's orbs are on screen. NavigateTo updates this
            // flag after each move.
            _syncController.AreTodayOrbsDisplayed = true;

            Messenger.Default.Send<string, MainMenuViewModel>("TODAY");
        }

        public bool CanInteract
        {
            get { return _canInteract; }
            set
            {
                // Changes are ignored when the value is the same. Otherwise both commands are told
                // to re-check CanExecute, which reads this property.
                if (value.Equals(_canInteract)) return;
                _canInteract = value;
                PreviousCommand.RaiseCanExecuteChanged();
                NextCommand.RaiseCanExecuteChanged();
                OnPropertyChanged();
            }
        }

        public bool IsAnimationRunning
        {
            get { return _isAnimationRunning; }
            set
            {
                if (value.Equals(_isAnimationRunning)) return;
                _isAnimationRunning = value;
                // Interaction is blocked while an animation runs. The bool message goes only to
                // MainMenuViewModel, so it does not reach this class's own save/load handler.
                CanInteract = !value;
                //raise event
                Messenger.Default.Send<bool, MainMenuViewModel>(value);

                OnPropertyChanged();
            }
        }
        public Visibility IsNextNavigationAvailable
        {
            get { return _isNextNavigationAvailable; }
            set
            {
                if (value.Equals(_isNextNavigationAvailable)) return;
                _isNextNavigationAvailable = value;
                OnPropertyChanged();
            }
        }
        public Visibility IsPreviousNavigationAvailable
        {
            get { return _isPreviousNavigationAvailable; }
            set
            {
                if (value.Equals(_isPreviousNavigationAvailable)) return;
                _isPreviousNavigationAvailable = value;
                OnPropertyChanged();
            }
        }
        public TransitionType CurrentTransition
        {
            get { return _transitionType; }
            set
            {
                if (value == _transitionType) return;
                _transitionType = value;
                OnPropertyChanged();
            }
        }

        public OrbsViewModel CurrentSubViewModel
        {
            get { return _currentView; }
            set
            {
                if (value == _currentView) return;
                _currentView = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Created on first access. Both commands are enabled only while CanInteract is true.
        /// </summary>
        public RelayCommand PreviousCommand => _previousCommand ?? (_previousCommand = new RelayCommand(GoPreviousOrbs, () => CanInteract));

        public RelayCommand NextCommand => _nextCommand ?? (_nextCommand = new RelayCommand(GoNextOrbs, () => CanInteract));

        /// <summary>
        /// When the manager returns no earlier group, SetNewOrb does nothing and no navigation
        /// takes place.
        /// </summary>
        public void GoPreviousOrbs()
        {
            var previousOrbs = _orbsManager.GetPreviousOrbsGroup();
            SetNewOrb(previousOrbs);

            if (previousOrbs != null)
                NavigateTo(new MainMenuNavigation { TransitionType = TransitionType.SlideReverse });
        }

        public void GoNextOrbs()
        {
            var nextOrbs = _orbsManager.GetNextOrbsGroup();
            SetNewOrb(nextOrbs);

            if (nextOrbs != null)
                NavigateTo(new MainMenuNavigation { TransitionType = TransitionType.Slide });
        }

        /// <summary>
        /// Loads the target day into the off-screen view model without touching the visible one.
        /// Its layer visibility copies the manager's current view type.
        /// </summary>
        private void SetNewOrb(OrbsGroup orbs)
        {
            if (orbs == null)
                return;

            _offScreenSubViewModel.ActivityOrb = orbs.ActivityOrb;
            _offScreenSubViewModel.PostureOrb = orbs.PostureOrb;

            //set correct visibility - what is not active shouldn't be drawn
            _offScreenSubViewModel.QualitativeVisibility = _orbsManager.CurrentView == OrbViewType.Qualitative ? Visibility.Visible : Visibility.Collapsed;
            _offScreenSubViewModel.QuantitativeVisibility = _orbsManager.CurrentView == OrbViewType.Quantitative ? Visibility.Visible : Visibility.Collapsed;

            // When the manager's current orbs are today's, the view type is re-sent to this view
            // model's own OrbViewType handler, which sets the header to "THIS HOUR" or "TODAY".
            if (_orbsManager.CurrentOrbs.Date == DateTime.Today.Date)
            {
                Messenger.Default.Send<OrbViewType, MainViewModel>(_orbsManager.CurrentView);
            }
            else
            {
                // Other days get "YESTERDAY" when the date is exactly one day before today. Any
                // other date is shown as abbreviated month, day and year.
                Messenger.Default.Send<string, MainMenuViewModel>(orbs.Date.Date == DateTime.Now.Date.AddDays(-1) ? "YESTERDAY" : orbs.Date.ToString("MMM d, yyyy"));
            }
        }

        /// <summary>
        /// The transition type is set before the swap so the view slides in the right direction.
        /// The swapped-out view model then becomes the off-screen slot for the next move.
        /// </summary>
        private void NavigateTo(MainMenuNavigation mainMenuNavigation)
        {
            _log.DebugFormat("MainMenu Navigation Transition to: {0} ", mainMenuNavigation.TransitionType);

            CurrentTransition = mainMenuNavigation.TransitionType;

            //switch the Current and Offscreen viewmodels
            var orbsViewModel = CurrentSubViewModel;
            CurrentSubViewModel = _offScreenSubViewModel;
            _offScreenSubViewModel = orbsViewModel;
            
            AnimateArcsGrow();
            
            //set new value of today orbs display state
            _syncController.AreTodayOrbsDisplayed = CurrentSubViewModel.PostureOrb.IsTodayOrb;
            // Returning to today re-sends the insights-ready notification type with 0 as its
            // number.
            if (CurrentSubViewModel.PostureOrb.IsTodayOrb)
            {
                //after navigation to today orbs - show the "insights ready" message if today's insights are ready
                Messenger.Default.Send<Tuple<int, NotificationMessageType>, NotificationViewModel>(new Tuple<int, NotificationMessageType>(0, NotificationMessageType.InsightsReady));
            }

            //track navigation using analytics
            _analytics.Page(CurrentSubViewModel.PostureOrb.IsTodayOrb ? AnalyticsPageEventsType.Today : AnalyticsPageEventsType.PrevDay, null);
        }

        /// <summary>
        /// During a sync on today's orbs, this only starts the spin animation and returns. The arcs
        /// are not drawn until the sync finishes. In every other case the spin message carries
        /// false and both arcs grow from zero.
        /// </summary>
        private void AnimateArcsGrow()
        {
            Messenger.Default.Send(new OrbSpinAnimationInfo
            {
                StartAnimation = CurrentSubViewModel.PostureOrb.IsTodayOrb && _syncController.IsSyncing && !_syncController.AnimationInProgress,
            });
            //wait for the syncing to be finsished and then animate the arcs to show the new value
            if (CurrentSubViewModel.PostureOrb.IsTodayOrb && _syncController.IsSyncing && !_syncController.AnimationInProgress)
            {
                return;
            }
            
            // Example: today's orbs with WaitForAnimation set send 0 for both arcs. A past day at
            // 75 percent of its goal animates quickly from 0 to 75.
            var postureValue = CurrentSubViewModel.PostureOrb.IsTodayOrb && _syncController.WaitForAnimation ? 0 : CurrentSubViewModel.PostureOrb.GoalPercentage;
            var activityValue = CurrentSubViewModel.PostureOrb.IsTodayOrb && _syncController.WaitForAnimation ? 0 : CurrentSubViewModel.ActivityOrb.GoalPercentage;
            
            //animate the arcs
            Messenger.Default.Send(new OrbAnimationInfo
            {
                OrbType = OrbType.Posture,
                OrbArcAnimationType = CurrentSubViewModel.PostureOrb.IsTodayOrb ? 
                                        OrbArcAnimationType.SlowWithEase : 
                                        OrbArcAnimationType.Fast,
                StartFromZero = true,
                PercentageValue = postureValue,
            });
            Messenger.Default.Send(new OrbAnimationInfo
            {
                OrbType = OrbType.Activity,
                OrbArcAnimationType = CurrentSubViewModel.PostureOrb.IsTodayOrb ?
                                        OrbArcAnimationType.SlowWithEase :
                                        OrbArcAnimationType.Fast,
                StartFromZero = true,
                PercentageValue = activityValue,
            });
        }

        /// <summary>
        /// One-shot timer started by Activate. Its callback disposes the timer and clears this
        /// field.
        /// </summary>
        private Timer _growAnimationTimer;

        /// <summary>
        /// Animations and the today-displayed flag are applied 500 ms after activation, on a timer
        /// thread rather than in the Activate call.
        /// </summary>
        public override void Activate()
        {
            _growAnimationTimer = new Timer(state =>
            {
                AnimateArcsGrow();
                //set new value of today orbs display state
                _syncController.AreTodayOrbsDisplayed = CurrentSubViewModel.PostureOrb.IsTodayOrb;
                if (_growAnimationTimer != null)
                {
                    _growAnimationTimer.Dispose();
                    _growAnimationTimer = null;
                }
            }, null, new TimeSpan(0, 0, 0, 0, 500), new TimeSpan(1, 0, 0));
        }

        public override void Leave()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The property name comes from CallerMemberName, so setters call this with no
            // argument.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
