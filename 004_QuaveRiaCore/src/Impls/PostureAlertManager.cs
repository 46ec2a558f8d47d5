/*
 * Mirrors the posture-alert settings between these properties and the sensor.
 * SendCurrentValuesToSensor pushes the properties to the sensor. GetValuesFromSensor sends four
 * asynchronous reads, and each callback sets one property and counts itself. When all four have
 * returned, the busy flag clears so another read may start. Until then, the property values may be
 * a mix of old and new.
 */
using System;
using TalleRix;
using QuaveRia.Core.Contracts;
using log4net;
using System.Reflection;

namespace QuaveRia.Core.Impls
{
    public class PostureAlertManager : IPostureAlertManager
    {
        /// <summary>
        /// Must match the number of reads sent in GetValuesFromSensor, or the busy flag never
        /// clears.
        /// </summary>
        private const int CallbacksNumber = 4;
        private readonly object _lockObject = new object();

        /// <summary>
        /// Stays true until every callback has returned; if one never arrives, later reads are
        /// skipped.
        /// </summary>
        private bool _isWaitingForSensorCallbacks;
        private int _callbacksReturned;

        private readonly ISensorManager _sensorManager;
        private readonly ILog _log;

        public bool IsPostureAlertEnabled { get; set; }
        public int SecondsBeforeVibrate { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }

        public PostureAlertManager(ISensorManager sensorManager)
        {
            _sensorManager = sensorManager;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _isWaitingForSensorCallbacks = false;
        }

        public void SendCurrentValuesToSensor()
        {
            _sensorManager.SetPostureAlertOnSensor(IsPostureAlertEnabled);
            
            // When disabled, the length and time window are not sent, so the sensor keeps its
            // earlier values.
            if (IsPostureAlertEnabled == false)
                return;

            _sensorManager.SetPostureAlertLengthOnSensor(SecondsBeforeVibrate);
            _sensorManager.SetPostureAlertStartAndEndTimeOnSensor(StartTime, EndTime);
        }

        public void GetValuesFromSensor()
        {
            if (_isWaitingForSensorCallbacks == true)
            {
                _log.DebugFormat("PostureAlertManager:GetValuesToSensor() called but still waiting for sensor from previous GetValuesToSensor()");
                return;
            }

            _isWaitingForSensorCallbacks = true;
            _callbacksReturned = 0;

            _sensorManager.GetPostureAlertFromSensor((enabled) =>
                {
                    IsPostureAlertEnabled = enabled;
                    CallBackHasReturned();
                });

            _sensorManager.GetPostureAlertLengthFromSensor((seconds) =>
                {
                    SecondsBeforeVibrate = seconds;
                    CallBackHasReturned();
                });
            
            _sensorManager.GetPostureAlertStartTimeFromSensor((time) =>
                {
                    StartTime = time;
                    CallBackHasReturned();
                });
            
            _sensorManager.GetPostureAlertEndTimeFromSensor((time) =>
                {
                    EndTime = time;
                    CallBackHasReturned();
                });
        }

        private void CallBackHasReturned()
        {
            // The lock keeps the count exact when callbacks arrive on different threads at the
            // same time.
            lock (_lockObject)
            {
                _callbacksReturned++;
                if (_callbacksReturned == CallbacksNumber)
                {
                    _isWaitingForSensorCallbacks = false;
                }
            }
        }
    }
}
