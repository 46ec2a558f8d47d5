/*
 * Coordinates a sync cycle with the orb display. While syncing, incoming good-posture, steps,
 * distance and calorie values are buffered in temporary fields instead of being written to the
 * orbs. Once all four values arrive, and the arcs have spun for at least ArcSpinningMinimumTimeMs,
 * the chain runs in order: the spin stops, a balloon shows the gains after one second, and
 * count-up timers then raise the orb numbers while the arcs grow to their goal percentage. The
 * last of the two count-up timers to finish ends the sync. If the today-orbs view is hidden or its
 * window is not loaded, the animation is deferred through _readyToAnimate. It is replayed later
 * from the AreTodayOrbsDisplayed setter or from the window-loaded bool message.
 * System.Threading.Timer callbacks run on thread-pool threads, so these flags are read and written
 * from more than one thread.
 */
using System;
using System.Diagnostics;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Helpers;
using QuaveRia.Wpf.Enums;
using log4net;

namespace QuaveRia.Wpf.Helpers
{
    public class SyncController : ISyncController
    {
        private readonly IOrbsManager _orbsManager;
        /// <summary>
        /// Buffered sensor values, written to the orbs by the count-up timers, in
        /// BalloonAnimationDone, or directly when the view is hidden.
        /// </summary>
        private int _gooPostureHoursTmp;
        private int _stepsCountTmp;
        private int _distanceTmp;
        private int _calorieTmps;
        private bool _isSyncing;
        /// <summary>
        /// Receipt flags for the four values of the current sync; they are reset only when
        /// IsSyncing turns true and are checked together in InfoReceived.
        /// </summary>
        private bool _isGoodPostureHoursReceived;
        private bool _isTotaStepsReceived;
        private bool _isTotaDistanceReceived;
        private bool _isTotaCaloriesReceived;
        /// <summary>
        /// Each timer is kept in a field so its own callback can dispose it; the one-shot timers
        /// use a one-hour period that is never reached because they dispose themselves on the first
        /// tick.
        /// </summary>
        private Timer _popupBalloonAnimationTimer;
        private Timer _countAnimationStepsTimer;
        private Timer _countAnimationPostureTimer;
        private Timer _min2SecondSpinTimer;

        //We don't start the animation right away. We need to wait for all the notifications: good posture duration, steps count, distance and calories
        private bool _waitforAllNotifications;

        //When everything has been received from the back plane. We are ready to animate the view.  
        private bool _readyToAnimate;

        private bool _areTodayOrbsDisplayed;
        private bool _orbWindowLoaded;
        /// <summary>
        /// Set when a sync starts while the view is displayed but its window is not loaded; the
        /// window-loaded message handler consumes it and starts the spin.
        /// </summary>
        private bool _startSpinningWhenOrbWindowLoaded;
        /// <summary>
        /// Completion flags for the posture and steps count-up timers; AnimationDone clears both
        /// once both are true.
        /// </summary>
        private bool _postureAnimationTimerDone;
        private bool _stepsAnimationTimerDone;
        /// <summary>
        /// Moment the sync began, compared in InfoReceived against the minimum spin time.
        /// </summary>
        private DateTime _startSpinningTime;

        private readonly ILog _log;

        public SyncController(IOrbsManager orbsManager)
        {
            _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

            _orbsManager = orbsManager;
            // Every sensor value passes through this handler, which decides whether to write it
            // now or buffer it.
            _orbsManager.SensorPropertyValueChanged += OnOrbsManagerOnSensorPropertyValueChanged;

            //We will need to know if todayorbs window has been loaded. 
            //If an animation needs to be done when it is not loaded, we don't want to miss it.
            //We will try to animate the next time window is loaded.
            Messenger.Default.Register<bool>(this, b =>
            {
                // Any bool on the default messenger is taken as the window's loaded state. A
                // pending animation plays only when the value is true and the orbs are displayed;
                // otherwise it stays pending. The deferred spin start is sent on the next such
                // message only when no animation is pending.
                _orbWindowLoaded = b;
                if (_readyToAnimate)
                {
                    if (b && AreTodayOrbsDisplayed)
                    {
                        _readyToAnimate = false;
                        SyncDoneAnimation();
                    }
                }
                else if (_startSpinningWhenOrbWindowLoaded)
                {
                    _startSpinningWhenOrbWindowLoaded = false;
                    Messenger.Default.Send(new OrbSpinAnimationInfo { StartAnimation = true });
                }
            });
        }

        /// <summary>
        /// True while buffered values are waiting for a deferred animation.
        /// </summary>
        public bool WaitForAnimation
        {
            get { return _readyToAnimate; }
        }

        /// <summary>
        /// True from SyncDoneAnimation until both count-up timers finish. While true, posture and
        /// step values are buffered instead of written to the orbs.
        /// </summary>
        public bool AnimationInProgress { get; private set; }

        public bool IsSyncing
        {
            get { return _isSyncing; }
            set
            {
                // The early return keeps repeated sets from resetting the receipt flags or
                // resending spin messages.
                if (_isSyncing == value)
                    return;

                if (value) // start of syncing
                {
                    // All four values must arrive again within this sync before InfoReceived can
                    // trigger the animation.
                    _isGoodPostureHoursReceived = false;
                    _isTotaStepsReceived = false;
                    _isTotaDistanceReceived = false;
                    _isTotaCaloriesReceived = false;
                    _waitforAllNotifications = true;
                    _startSpinningTime = DateTime.Now;

                    // With the view hidden, no spin is started or deferred.
                    if (AreTodayOrbsDisplayed)
                    {
                        if (_orbWindowLoaded)
                        {
                            Messenger.Default.Send(new OrbSpinAnimationInfo { StartAnimation = true });
                        }
                        else
                        {
                            _startSpinningWhenOrbWindowLoaded = true;
                        }
                    }
                }
                else // end of syncing
                {
                    if (AreTodayOrbsDisplayed)
                    {
                        Messenger.Default.Send(new OrbSpinAnimationInfo { StartAnimation = false });
                    }
                }

                // Assigned after the spin messages are sent, so code reached from them still sees
                // the old value.
                _isSyncing = value;
            }
        }

        public bool AreTodayOrbsDisplayed
        {
            get { return _areTodayOrbsDisplayed; }
            set
            {
                if (_areTodayOrbsDisplayed == value)
                    return;

                _areTodayOrbsDisplayed = value;
                // With the window loaded, a pending animation plays as soon as the view becomes
                // displayed; otherwise the window-loaded message plays it.
                if (_readyToAnimate && value) //It for todayorbs views
                {
                    if (_orbWindowLoaded)
                    {
                        _readyToAnimate = false;
                        SyncDoneAnimation();
                    }
                }
            }
        }

        private void OnOrbsManagerOnSensorPropertyValueChanged(object sender, SensorPropertyInfo info)
        {
            switch (info.SensorProperty)
            {
                case SensorProperty.GoodPostureHours:

                    // A value is written directly only when the view is shown and nothing is
                    // syncing, pending or running. Outside a sync, buffering marks an animation as
                    // pending. Inside a sync, InfoReceived decides when to animate.
                    if (AreTodayOrbsDisplayed && !IsSyncing && !_readyToAnimate && !AnimationInProgress)
                    {
                        _orbsManager.TodayOrbs.PostureOrb.GoodPostureHours = info.Value;
                    }
                    else
                    {
                        if (!IsSyncing)
                        {
                            _readyToAnimate = true;
                        }
                        // A later value overwrites an earlier buffered one, so only the latest
                        // value is animated.
                        _gooPostureHoursTmp = info.Value;
                    }

                    InfoReceived(SensorProperty.GoodPostureHours);
                    break;

                case SensorProperty.StepsCount:

                    if (AreTodayOrbsDisplayed && !IsSyncing && !_readyToAnimate && !AnimationInProgress)
                    {
                        _orbsManager.TodayOrbs.ActivityOrb.StepsCount = info.Value;
                    }
                    else
                    {
                        if (!IsSyncing)
                        {
                            _readyToAnimate = true;
                        }

                        _stepsCountTmp = info.Value;
                    }

                    InfoReceived(SensorProperty.StepsCount);
                    break;

                case SensorProperty.Distance: //This value is not actually animated.

                    // Distance and calories ignore the pending and in-progress flags. They are
                    // buffered only during a sync or while the view is hidden, and
                    // BalloonAnimationDone writes the buffered values.
                    if (AreTodayOrbsDisplayed && !IsSyncing)
                    {
                        _orbsManager.TodayOrbs.ActivityOrb.Distance = info.Value;
                    }
                    else
                    {
                        _distanceTmp = info.Value;
                    }

                    InfoReceived(SensorProperty.Distance);
                    break;

                case SensorProperty.Calories: //This value is not actually animated.

                    if (AreTodayOrbsDisplayed && !IsSyncing)
                    {
                        _orbsManager.TodayOrbs.ActivityOrb.Calories = info.Value;
                    }
                    else
                    {
                        _calorieTmps = info.Value;
                    }

                    InfoReceived(SensorProperty.Calories);
                    break;
            }
        }

        /// <summary>
        /// We wait for all the notifications (GoodPostureHours, StepsCount...) to be received, before triggering a spin.
        /// </summary>
        /// <param name="sensorProperty"></param>
        private void InfoReceived(SensorProperty sensorProperty)
        {
            switch (sensorProperty)
            {
                case SensorProperty.GoodPostureHours:
                    _log.DebugFormat("** _isGoodPostureHoursReceived = true");
                    _isGoodPostureHoursReceived = true;
                    break;

                case SensorProperty.StepsCount:
                    _log.DebugFormat("** _isTotaStepsReceived = true");
                    _isTotaStepsReceived = true;
                    break;

                case SensorProperty.Distance:
                    _log.DebugFormat("** _isTotaDistanceReceived = true");
                    _isTotaDistanceReceived = true;
                    break;

                case SensorProperty.Calories:
                    _log.DebugFormat("** _isTotaCaloriesReceived = true");
                    _isTotaCaloriesReceived = true;
                    break;
            }

            // The receipt flags are not cleared after use. Outside a sync this check keeps
            // passing, but _waitforAllNotifications is then false, so nothing further happens.
            if (_isGoodPostureHoursReceived && _isTotaStepsReceived && _isTotaDistanceReceived && _isTotaCaloriesReceived)
            {
                if (_waitforAllNotifications) //Now that we have all the values, we can start the animation.
                {
                    _waitforAllNotifications = false;

                    if (AreTodayOrbsDisplayed && _orbWindowLoaded)
                    {
                        // Time the arcs have already spun. With a minimum of M ms and 500 ms
                        // elapsed, the wait below is M − 500 ms, floored at 1 ms.
                        var delayMs = (int)(DateTime.Now - _startSpinningTime).TotalMilliseconds;

                        if (delayMs >= AppConstants.ArcSpinningMinimumTimeMs)
                        {
                            // We have awaited more than 2 seconds, let's animate now
                            SyncDoneAnimation();
                        }
                        else
                        {
                            // We haven't awaited long enough, let's wait the missing duration and then animate
                            var minimumSpinDuration = AppConstants.ArcSpinningMinimumTimeMs - delayMs <= 0 ? 1 : AppConstants.ArcSpinningMinimumTimeMs - delayMs;

                            // When the timer fires, visibility is checked again. If the view was
                            // hidden or unloaded during the wait, the animation becomes pending
                            // instead of playing.
                            _min2SecondSpinTimer = new Timer(state =>
                            {
                                if (AreTodayOrbsDisplayed && _orbWindowLoaded)
                                {
                                    SyncDoneAnimation();
                                }
                                else
                                {
                                    _readyToAnimate = true;
                                }

                                if (_min2SecondSpinTimer != null)
                                {
                                    _min2SecondSpinTimer.Dispose();
                                    _min2SecondSpinTimer = null;
                                }
                            }, null, new TimeSpan(0, 0, 0, 0, minimumSpinDuration), new TimeSpan(1, 0, 0));
                        }
                    }
                    else // todayorbs window is not displayed. 
                    {
                        // The view is hidden or unloaded, so the animation is deferred and
                        // IsSyncing stays true until it plays.
                        _readyToAnimate = true;
                    }
                }
            }
        }

        private void SyncDoneAnimation()
        {
            // When the view is not shown, the sync ends here without any animation.
            if (!AreTodayOrbsDisplayed)
            {
                IsSyncing = false;
                return;
            }

            // Set before anything else, so posture and step values that arrive during the
            // animation are buffered rather than jumping the orbs.
            AnimationInProgress = true;
            Messenger.Default.Send(new OrbSpinAnimationInfo { StartAnimation = false }); //Stop spinning

            // Both arcs are reset to zero without animation, so BalloonAnimationDone can grow them
            // from empty.
            Messenger.Default.Send(new OrbAnimationInfo
            {
                OrbType = OrbType.Activity,
                OrbArcAnimationType = OrbArcAnimationType.NoAnimation,
                StartFromZero = true,
                PercentageValue = 0
            }); //Reset the value

            Messenger.Default.Send(new OrbAnimationInfo
            {
                OrbType = OrbType.Posture,
                OrbArcAnimationType = OrbArcAnimationType.NoAnimation,
                StartFromZero = true,
                PercentageValue = 0
            }); //Reset the value

            // After one second the balloon shows the gains as buffered value minus displayed
            // value. For example, 5400 buffered steps against 5000 shown gives NewSteps 400. The
            // orbs still hold their pre-sync numbers because values were buffered during the sync.
            // If the view was hidden meanwhile, the values are written directly and the sync ends.
            // The balloon's AnimationDone callback continues the chain.
            _popupBalloonAnimationTimer = new Timer(state =>
            {
                if (!AreTodayOrbsDisplayed)
                {
                    IsSyncing = false;
                    _orbsManager.TodayOrbs.ActivityOrb.StepsCount = _stepsCountTmp;
                    _orbsManager.TodayOrbs.PostureOrb.GoodPostureHours = _gooPostureHoursTmp;
                    return;
                }

                Messenger.Default.Send(new OrbBalloonAnimationInfo
                {
                    NewPostureHours = _gooPostureHoursTmp - _orbsManager.TodayOrbs.PostureOrb.GoodPostureHours,
                    NewSteps = _stepsCountTmp - _orbsManager.TodayOrbs.ActivityOrb.StepsCount,
                    AnimationDone = () => BalloonAnimationDone()
                });

                if (_popupBalloonAnimationTimer != null)
                {
                    _popupBalloonAnimationTimer.Dispose();
                    _popupBalloonAnimationTimer = null;
                }
            }, null, new TimeSpan(0, 0, 1), new TimeSpan(1, 0, 0));
        }

        private void BalloonAnimationDone()
        {
            #region Update MainWindow (9 hours icone))

            // Percentages of goal are truncated toward zero; for example, 6 of 8 hours gives 75.
            int percentPosture = (int)(((double)_gooPostureHoursTmp / (double)_orbsManager.TodayOrbs.PostureOrb.GoalPostureHours) * 100);
            int percentSteps = (int)(((double)_stepsCountTmp / (double)_orbsManager.TodayOrbs.ActivityOrb.GoalSteps) * 100);

            // The count-up timers start before the hidden-view check below.
            StartCountUpAnimation(percentPosture, percentSteps);

            #endregion

            // Distance and calories are applied without any animation.
            _orbsManager.TodayOrbs.ActivityOrb.Distance = _distanceTmp; //Orb does not display that value :/ We need to update for the detailed reports
            _orbsManager.TodayOrbs.ActivityOrb.Calories = _calorieTmps; //Orb does not display that value :/ We need to update for the detailed reports

            if (!AreTodayOrbsDisplayed)
            {
                IsSyncing = false;
                _orbsManager.TodayOrbs.ActivityOrb.StepsCount = _stepsCountTmp;
                _orbsManager.TodayOrbs.PostureOrb.GoodPostureHours = _gooPostureHoursTmp;
                return;
            }

            // Each arc goes from zero to its percentage, capped at 100. The count-up numbers below
            // the arcs can still exceed the goal.
            Messenger.Default.Send(new OrbAnimationInfo
            {
                OrbType = OrbType.Activity,
                OrbArcAnimationType = OrbArcAnimationType.SlowWithEase,
                StartFromZero = true,
                PercentageValue = percentSteps > 100 ? 100 : percentSteps
            });

            Messenger.Default.Send(new OrbAnimationInfo
            {
                OrbType = OrbType.Posture,
                OrbArcAnimationType = OrbArcAnimationType.SlowWithEase,
                StartFromZero = true,
                PercentageValue = percentPosture > 100 ? 100 : percentPosture
            });
        }

        private void StartCountUpAnimation(int percentPosture, int percentSteps)
        {
            // The sync ends only after both timers report through AnimationDone.
            StartCountUpTimer(OrbType.Posture, percentPosture);
            StartCountUpTimer(OrbType.Activity, percentSteps);
        }

        private void StartCountUpTimer(OrbType orbType, int percent)
        {
            int value = orbType == OrbType.Posture ? _gooPostureHoursTmp : _stepsCountTmp;
            // Duration scales with the percentage. 100% gives 3400 ms and 50% gives 1700 ms, while
            // 150% gives 5100 ms.
            int fullAnimationDuration = (int)(3400d * (percent / 100.0)); //So the animation looks full speed to end

            int increment = (orbType == OrbType.Posture) ? AppConstants.IncrementCountUpAnimationGoodPostureHours : AppConstants.IncrementCountUpAnimationSteps;
            // Despite its name, this is the gain still to count, not a time.
            int iterationsDuration = (orbType == OrbType.Posture) ? value - _orbsManager.TodayOrbs.PostureOrb.GoodPostureHours : value - _orbsManager.TodayOrbs.ActivityOrb.StepsCount;

            // Ticks equal the gain divided by the increment, rounded up, with a minimum of 1 when
            // the gain is below one increment or negative. For example, a gain of 400 at increment
            // 50 gives 8 ticks, and over 1700 ms each step lasts 212 ms.
            int ticksNumber = iterationsDuration / increment <= 0 ? 1 : (int)Math.Ceiling((double)iterationsDuration / increment);
            var stepDuration = fullAnimationDuration / ticksNumber;

            // When steps would come faster than the minimum delay, the delay is clamped and the
            // gain is spread over fewer ticks. With a 100 ms minimum, 1700 ms and a gain of 4000,
            // this gives 17 ticks of 235 each, and the final tick writes the exact target. A 0%
            // goal gives 0 ticks and an increment of 0, so the first tick sets the target.
            if (stepDuration < AppConstants.MinimumDelayBetweenTicksCountUpAnimation)
            {
                stepDuration = AppConstants.MinimumDelayBetweenTicksCountUpAnimation;
                ticksNumber = (int)Math.Ceiling((double)fullAnimationDuration / stepDuration);
                increment = ticksNumber == 0 ? 0 : iterationsDuration / ticksNumber;
            }

            // Tick counter captured by the closure and shared only by this timer's callbacks.
            int cpt = 0;

            if (orbType == OrbType.Posture)
            {
                // Due time and period are both stepDuration. The timer disposes itself after
                // ticksNumber ticks.
                _countAnimationPostureTimer = new Timer(st =>
                {
                    // The value is clamped so it never passes the target; the final tick then
                    // writes the exact target to absorb integer rounding.
                    if ((_orbsManager.TodayOrbs.PostureOrb.GoodPostureHours + increment) > _gooPostureHoursTmp)
                    {
                        _orbsManager.TodayOrbs.PostureOrb.GoodPostureHours = _gooPostureHoursTmp;
                    }
                    else
                    {
                        _orbsManager.TodayOrbs.PostureOrb.GoodPostureHours += increment;
                    }

                    cpt++;
                    if (cpt >= ticksNumber)
                    {
                        _orbsManager.TodayOrbs.PostureOrb.GoodPostureHours = _gooPostureHoursTmp;
                        AnimationDone(OrbType.Posture);

                        if (_countAnimationPostureTimer != null)
                        {
                            _countAnimationPostureTimer.Dispose();
                            _countAnimationPostureTimer = null;
                        }
                    }
                }, null, new TimeSpan(0, 0, 0, 0, stepDuration), new TimeSpan(0, 0, 0, 0, stepDuration));
            }
            else
            {
                // Same tick logic as the posture timer, applied to steps.
                _countAnimationStepsTimer = new Timer(st =>
                {
                    if (_orbsManager.TodayOrbs.ActivityOrb.StepsCount + increment > _stepsCountTmp)
                    {
                        _orbsManager.TodayOrbs.ActivityOrb.StepsCount = _stepsCountTmp;
                    }
                    else
                    {
                        _orbsManager.TodayOrbs.ActivityOrb.StepsCount += increment;
                    }

                    cpt++;
                    if (cpt >= ticksNumber)
                    {
                        _orbsManager.TodayOrbs.ActivityOrb.StepsCount = _stepsCountTmp;
                        AnimationDone(OrbType.Activity);

                        if (_countAnimationStepsTimer != null)
                        {
                            _countAnimationStepsTimer.Dispose();
                            _countAnimationStepsTimer = null;
                        }
                    }
                }, null, new TimeSpan(0, 0, 0, 0, stepDuration), new TimeSpan(0, 0, 0, 0, stepDuration));
            }
        }

        /// <summary>
        /// Each count-up timer reports here. Only when both have finished does the sync end, the
        /// spin-stop message go out through IsSyncing, and the flags reset for the next cycle.
        /// </summary>
        private void AnimationDone(OrbType orbType)
        {
            if (orbType == OrbType.Posture)
            {
                _postureAnimationTimerDone = true;
            }
            else if (orbType == OrbType.Activity)
            {
                _stepsAnimationTimerDone = true;
            }

            if (_postureAnimationTimerDone && _stepsAnimationTimerDone)
            {
                IsSyncing = false;
                AnimationInProgress = false;
                _readyToAnimate = false;

                _postureAnimationTimerDone = false;
                _stepsAnimationTimerDone = false;
            }
        }
    }
}
