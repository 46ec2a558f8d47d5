/*
 * Holds posture-alert settings (enabled flag, vibrate delay, start and end TimeSpans) and copies
 * them to the sensor with one call and back from it with another.
 */
using System;

namespace QuaveRia.Core.Contracts
{
    public interface IPostureAlertManager
    {
        bool IsPostureAlertEnabled { get; set; }
        int SecondsBeforeVibrate { get; set; }
        TimeSpan StartTime { get; set; }
        TimeSpan EndTime { get; set; }
        void SendCurrentValuesToSensor();
        void GetValuesFromSensor();
    }
}
