/*
 * Keeps coaching-vibration state in step between the sensor, the current user and listeners of
 * CoachVibrationsStartedOrEnded. RegisterToSensor resets a reply counter, stores a completion
 * callback, subscribes to session notifications, asks for the current session, puts the sensor in
 * coaching mode and requests the vibration delay. The session-state reply and the delay reply each
 * raise the counter, and once both have arrived the stored callback runs once. Session start and
 * end callbacks flip IsCoachVibrationsEnabled, track the toggle when allowed and raise the event
 * with true or false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TalleRix.Core;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using log4net;
using QuaveRia.Core.Helpers;

namespace QuaveRia.Core.Impls
{
    public class CoachVibrationsManager : ICoachVibrationsManager
    {
        #region Constants

        /// <summary>
        /// The lock is static, so it is shared by every instance.
        /// </summary>
        private static readonly object SensorInfoLock = new object();
        /// <summary>
        /// Matches the two replies that call IncrementInfoRequiredFromSensor: the current-session
        /// reply and the delay reply.
        /// </summary>
        private const int InfoFromSensorRequiredNumber = 2;
        #endregion Constants

        #region Events
        public event EventHandler<bool> CoachVibrationsStartedOrEnded;
        #endregion Events

        #region Private Members
        private readonly ISensorManager _sensorManager;
        private readonly ICurrentUserManager _currentUserManager;
        private readonly IAnalytics _analytics;
        private readonly ILog _log;

        /// <summary>
        /// Set by RegisterToSensor and cleared after it fires, so later increments do not run it
        /// again.
        /// </summary>
        private Action _gotAllInfoFromSensor;
        private int _infoFromSensorCurrentNumber;
        #endregion Private Members

        #region Public Properties
        public bool IsCoachVibrationsEnabled { get; set; }

        public int SecondsBeforeVibrate { get; set; }

        public bool SendAnalytics { get; set; }

        public int SecondsBeforeVibrateBuffer { get; set; }
        #endregion Public Properties

        #region Init

        public CoachVibrationsManager(ISensorManager sensorManager, ICurrentUserManager currentUserManager, IAnalytics analytics)
        {
            _sensorManager = sensorManager;
            _currentUserManager = currentUserManager;
            _analytics = analytics;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            // Analytics are on by default; when this is false, neither delay changes nor on/off
            // toggles are tracked.
            SendAnalytics = true;
        }
        #endregion Init

        #region Public Methods

        /// <summary>
        /// Sends the enabled flag with CoachVibrationsStartDelegate as the sensor's callback, then
        /// tracks the delay when allowed and writes it to the sensor in seconds.
        /// </summary>
        public void SendCurrentValuesToSensor()
        {
            _sensorManager.SetCoachVibrations(IsCoachVibrationsEnabled, CoachVibrationsStartDelegate);

            if (SendAnalytics)
            {
                _analytics.Track(AnalyticsTrackEventsType.CoachVibrationsChangeDelay, new Dictionary<string, object> {{"Time", SecondsBeforeVibrate}});
            }

            _sensorManager.SetCoachVibrationsLengthOnSensor(SecondsBeforeVibrate);
        }

        public void GetValuesFromSensor()
        {
            // The sensor's reply updates both this manager and the current user's delay and counts
            // toward RegisterToSensor's completion; calling this method on its own also raises the
            // counter.
            _sensorManager.GetCoachVibrationsLengthFromSensor(seconds =>
                                                                        {
                                                                            SecondsBeforeVibrate = seconds;
                                                                            var currentUser = _currentUserManager.GetCurrentUser();
                                                                            if (currentUser != null)
                                                                            {
                                                                                currentUser.CoachVibrationsDelay = seconds;
                                                                            }

                                                                            IncrementInfoRequiredFromSensor();
                                                                        });
        }

        /// <summary>
        /// The counter is reset before any request goes out, so the replies to this round are
        /// counted from zero.
        /// </summary>
        public void RegisterToSensor(Action gotAllInfoFromSensor)
        {
            _infoFromSensorCurrentNumber = 0;
            _gotAllInfoFromSensor = gotAllInfoFromSensor;
            _sensorManager.RegisterForBuzzerSessionStartUpdate(CoachVibrationsStartDelegate);
            _sensorManager.GetCurrentBuzzerSession(IsCoachVibrationsActiveResponseDelegate);
            _sensorManager.RegisterForBuzzerSessionUpdate(SessionEndDelegate);

            ProcessCoachVibrationsMode();
            GetValuesFromSensor();
        }

        /// <summary>
        /// Removes the start-update subscription, forces the state off and tells listeners false,
        /// without tracking analytics.
        /// </summary>
        public void UnregisterToSensor()
        {
            _sensorManager.UnregisterFromBuzzerSessionStartUpdate(CoachVibrationsStartDelegate);
            IsCoachVibrationsEnabled = false;
            if (CoachVibrationsStartedOrEnded != null) CoachVibrationsStartedOrEnded(this, false);
        }
        #endregion Public Methods

        #region Callbacks
        private void CoachVibrationsStartDelegate(int sessionDuration)
        {
            IsCoachVibrationsEnabled = true;
            ProcessAnalytics(true);
            if (CoachVibrationsStartedOrEnded != null) CoachVibrationsStartedOrEnded(this, true);
        }

        private void SessionEndDelegate(int sessionDuration, int tgood)
        {
            IsCoachVibrationsEnabled = false;
            ProcessAnalytics(false);
            if (CoachVibrationsStartedOrEnded != null) CoachVibrationsStartedOrEnded(this, false);
        }

        /// <summary>
        /// Copies the sensor's session state onto this manager and the current user; listeners are
        /// told only when a session is active.
        /// </summary>
        private void IsCoachVibrationsActiveResponseDelegate(bool isSessionActive, int sessionDuration, int remaining, int tgood)
        {
            IsCoachVibrationsEnabled = isSessionActive;
            var currentUser = _currentUserManager.GetCurrentUser();
            if (currentUser != null)
            {
                currentUser.IsCoachVibrationsEnabled = isSessionActive;
            }

            if (isSessionActive && CoachVibrationsStartedOrEnded != null) CoachVibrationsStartedOrEnded(this, true);

            IncrementInfoRequiredFromSensor();
        }

        #endregion Callbacks

        #region Private Methods

        /// <summary>
        /// Sets the session length, turns posture alerts off and switches the buzzer to coaching
        /// mode, in that order, before the delay is requested.
        /// </summary>
        private void ProcessCoachVibrationsMode()
        {
            _sensorManager.SetBuzzerSessionLengthOnSensor(CoreConstants.CoachingVibrationTValue);
            _sensorManager.SetPostureAlertOnSensor(false);
            _sensorManager.SetBuzzerModeOnSensor(LBSensor.BuzzerMode.COACHING);
        }

        /// <summary>
        /// Only the increment is locked; the check and the call follow outside the lock. If the
        /// session reply comes first, the count reaches 1 and nothing happens; the delay reply then
        /// makes it 2, and the callback runs and is cleared.
        /// </summary>
        private void IncrementInfoRequiredFromSensor()
        {
            lock (SensorInfoLock)
            {
                _infoFromSensorCurrentNumber++;
            }

            if (_gotAllInfoFromSensor != null && _infoFromSensorCurrentNumber >= InfoFromSensorRequiredNumber)
            {
                _gotAllInfoFromSensor();
                _gotAllInfoFromSensor = null;
            }
        }

        /// <summary>
        /// Tracks each toggle as Result On or Off unless SendAnalytics is false.
        /// </summary>
        private void ProcessAnalytics(bool coachVibrationsEnabled)
        {
            if (!SendAnalytics)
            {
                return;
            }

            _analytics.Track(AnalyticsTrackEventsType.CoachVibrationsToggled, new Dictionary<string, object> {{"Result", coachVibrationsEnabled ? "On" : "Off"}});
        }
        #endregion Private Methods
    }
}
