/*
 * A coaching contract. A caller registers a delegate that receives an int duration, listens to the
 * session, posture-message and firmware-stop events, and unregisters when done.
 * IsCoachingSessionActive is read-only, while EndSessionDate can be set by anyone holding the
 * interface.
 */
using System;
using QuaveRia.Core.Models;

namespace QuaveRia.Core.Contracts
{
    public interface ICoachManager
    {
        event EventHandler<bool> CoachingSessionsChanged;
        event EventHandler<bool> CoachingSessionsStartedOrEnded;
        event EventHandler<CoachMessage> CoachingPostureNotification;
        event EventHandler CoachingStoppedFirmwareUpdatingNotification;
        DateTime EndSessionDate { get; set; }
        bool IsCoachingSessionActive { get; }
        void RegisterToSensor(Action<int> sessionDurationDelegate);
        void UnregisterToSensor();
    }
}
