/*
 * Holds vibration settings (enabled flag, delay seconds and buffer, analytics flag) and moves them
 * to and from the sensor. SendCurrentValuesToSensor pushes the values, GetValuesFromSensor pulls
 * them, and the callback given to RegisterToSensor is the completion signal.
 */
using System;

namespace QuaveRia.Core.Contracts
{
    public interface ICoachVibrationsManager
    {
        bool IsCoachVibrationsEnabled { get; set; }
        int SecondsBeforeVibrate { get; set; }
        int SecondsBeforeVibrateBuffer { get; set; }
        bool SendAnalytics { get; set; }
        event EventHandler<bool> CoachVibrationsStartedOrEnded;

        void SendCurrentValuesToSensor();
        void GetValuesFromSensor();
        void RegisterToSensor(Action gotAllInfoFromSensor);
        void UnregisterToSensor();
    }
}
