/*
 * Follows the sensor's coaching session and turns it into events, analytics and rotating coach
 * messages. RegisterToSensor asks the sensor whether a session is already running and subscribes
 * to session starts. Both paths lead to StartCoachSession, which subscribes to session-end and
 * posture updates and starts a repeating timer. SessionEndDelegate unsubscribes from posture
 * updates, stops the timer and raises the end events. The timer callback reads _isGoodPosture, and
 * PostureChangeDelegate writes it. _lastKnownDuration carries the start length over to the end
 * analytics.
 */
using System;
using System.Collections.Generic;
using TalleRix;
using static TalleRix.Core.LBSensor;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Models;
using System.Threading;
using log4net;
using System.Reflection;
using QuaveRia.Core.Helpers;

namespace QuaveRia.Core.Impls
{
    public class CoachManager : ICoachManager
    {
        private readonly ISensorManager _sensorManager;
        private readonly ICoachTextManager _coachTextManager;
        private readonly ILog _log;
        private readonly IAnalytics _analytics;
        /// <summary>
        /// Repeating message timer; a new one is made for each session start, and it is disposed
        /// and set to null when the session ends.
        /// </summary>
        private Timer _switchTextTimer;
        /// <summary>
        /// Posture last reported in this session; reset to good at each start and read by the timer
        /// to choose good or bad text.
        /// </summary>
        private bool _isGoodPosture;
        /// <summary>
        /// One-shot: only the first current-session response reaches it, then it is cleared.
        /// </summary>
        private Action<int> _sessionDurationDelegate;
        /// <summary>
        /// Length passed to the most recent start, reported as "Original Length" when the session
        /// ends.
        /// </summary>
        private int _lastKnownDuration;

        public event EventHandler<bool> CoachingSessionsChanged;
        public event EventHandler<bool> CoachingSessionsStartedOrEnded;
        public event EventHandler<CoachMessage> CoachingPostureNotification;
        public event EventHandler CoachingStoppedFirmwareUpdatingNotification;

        public DateTime EndSessionDate { get; set; }
        public bool IsCoachingSessionActive { get; private set; }

        public CoachManager(ISensorManager sensorManager, ICoachTextManager coachTextManager, IAnalytics analytics)
        {
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _sensorManager = sensorManager;
            _coachTextManager = coachTextManager;
            _analytics = analytics;
        }

        /// <summary>
        /// Order matters: the current-session query goes out before the start subscription, so a
        /// session already running is picked up through its remaining time.
        /// </summary>
        public void RegisterToSensor(Action<int> sessionDurationDelegate)
        {
            _sessionDurationDelegate = sessionDurationDelegate;
            // is there an existing session
            _sensorManager.GetCurrentBuzzerSession(IsCoachingActiveResponseDelegate);

            _sensorManager.RegisterForBuzzerSessionStartUpdate(SessionStartDelegate);
        }

        public void UnregisterToSensor()
        {
            _sensorManager.UnregisterFromBuzzerSessionStartUpdate(SessionStartDelegate);

            if (CoachingSessionsChanged != null)
            {
                CoachingSessionsChanged(this, false);   
            }
        }

        /// <summary>
        /// Uses `remaining` as the length, so EndSessionDate marks the time left, not the full
        /// session. This path does not raise CoachingSessionsStartedOrEnded, unlike
        /// SessionStartDelegate.
        /// </summary>
        private void IsCoachingActiveResponseDelegate(bool isSessionActive, int sessionDuration, int remaining, int tgood)
        {
            if (_sessionDurationDelegate != null)
            {
                _sessionDurationDelegate(sessionDuration);
                // Cleared so that any later response does not report the duration again.
                _sessionDurationDelegate = null;
            }

            if (isSessionActive == false)
            {
                return;
            }

            StartCoachSession(remaining);
        }
        
        private void SessionStartDelegate(int sessionDuration)
        {
            // While firmware is updating, no local session starts. The sensor session is stopped,
            // and the notice raised, only when a handler is attached to
            // CoachingStoppedFirmwareUpdatingNotification.
            if (_sensorManager.IsFirmwareUpdating)
            {
                // stop the coaching session and notify that we stopped
                if (CoachingStoppedFirmwareUpdatingNotification != null)
                {
                    // The stop result is ignored through an empty callback.
                    _sensorManager.StopCoachingSession((posture) => { });
                    CoachingStoppedFirmwareUpdatingNotification(this, null);
                }

                return;
            }

            // notify that coaching has started
            if (CoachingSessionsStartedOrEnded != null)
            {
                CoachingSessionsStartedOrEnded.Invoke(this, true);
            }

            StartCoachSession(sessionDuration);
        }

        private void StartCoachSession(int duration)
        {
            _log.DebugFormat("StartCoachSession duration:{0} ", duration);
            IsCoachingSessionActive = true;

            // Length is in whole minutes by integer division, e.g. 1799 s gives 29.
            _analytics.Track(AnalyticsTrackEventsType.CoachingStarted, new Dictionary<string, Object>()
            {
                { "Hour", DateTime.Now.Hour },
                { "Length", duration / 60}
            });

            _lastKnownDuration = duration;

            // calculate the end session date
            EndSessionDate = DateTime.Now.AddSeconds(duration);

            // set the flag
            _isGoodPosture = true;

            // register for session end updates
            _sensorManager.RegisterForBuzzerSessionUpdate(SessionEndDelegate);

            // register for posture change updates
            _sensorManager.SubscribeForPostureChangeNotifications(PostureChangeDelegate);

            if (CoachingSessionsChanged != null)
            {
                CoachingSessionsChanged.Invoke(this, true);
            }

            if (CoachingPostureNotification != null)
            {
                CoachingPostureNotification.Invoke(this, GetRandomGoodPostureText());
            }

            // Disposing the earlier timer stops a repeated start from leaving two timers sending
            // messages.
            if (_switchTextTimer != null)
            {
                _switchTextTimer.Dispose();
            }

            // First tick comes after one delay, then once per delay. The callback runs on a
            // thread-pool thread, so handlers receive these messages off the caller's thread.
            _switchTextTimer = new Timer(state =>
                {
                    var coachMessage = _isGoodPosture ? GetRandomGoodPostureText() : GetRandomBadPostureText();

                    if (CoachingPostureNotification != null)
                    {
                        CoachingPostureNotification.Invoke(this, coachMessage);
                    }
                }, null, CoreConstants.CoachSamePostureSentenceDelayMs, CoreConstants.CoachSamePostureSentenceDelayMs);
        }

        private void SessionEndDelegate(int sessionDuration, int tgood)
        {
            _log.DebugFormat("SessionEndDelegate sessionDuration:{0} tgood:{1}", sessionDuration, tgood);

            // Both lengths are in whole minutes. "Completed Length" comes from the sensor's value,
            // "Original Length" from the start.
            _analytics.Track(AnalyticsTrackEventsType.CoachingEnded, new Dictionary<string, Object>()
            {
                { "Hour", DateTime.Now.Hour },
                { "Original Length", _lastKnownDuration / 60 },
                { "Completed Length", sessionDuration / 60 }  
            });

            if (CoachingSessionsStartedOrEnded != null)
            {
                CoachingSessionsStartedOrEnded.Invoke(this, false);
            }

            IsCoachingSessionActive = false;
            _sensorManager.UnsubscribeFromPostureChangeNotifications(PostureChangeDelegate);

            // Set to null so PostureChangeDelegate skips Change once the session has ended.
            if (_switchTextTimer != null)
            {
                _switchTextTimer.Dispose();
                _switchTextTimer = null;
            }

            if (CoachingSessionsChanged != null)
            {
                CoachingSessionsChanged.Invoke(this, false);
            }
        }

        private void PostureChangeDelegate(PostureState postureState)
        {
            // A report that repeats the current state is ignored, so the same kind of text is not
            // sent again and the timer keeps its schedule.
            if (_isGoodPosture == (postureState == PostureState.GoodPosture))
                return;

            _isGoodPosture = postureState == PostureState.GoodPosture;

            if (_switchTextTimer != null)
            {
                // Restarts the countdown, so the next rotated message comes one full delay after
                // the message sent for this change.
                _switchTextTimer.Change(CoreConstants.CoachSamePostureSentenceDelayMs, CoreConstants.CoachSamePostureSentenceDelayMs);
            }

            if (CoachingPostureNotification == null)
                return;

            var coachMessage = postureState == PostureState.GoodPosture
                                   ? GetRandomGoodPostureText()
                                   : GetRandomBadPostureText();
            CoachingPostureNotification.Invoke(this, coachMessage);
        }

        private CoachMessage GetRandomBadPostureText()
        {
            return _coachTextManager.GetRandomBadPostureText();
        }

        public CoachMessage GetRandomGoodPostureText()
        {
            return _coachTextManager.GetRandomGoodPostureText();
        }
    }
}
