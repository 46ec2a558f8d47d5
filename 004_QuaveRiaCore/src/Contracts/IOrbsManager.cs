/*
 * Drives the orb display. Init and RegisterSensor handle setup, StartTodayOrbs and StopTodayOrbs
 * bracket today's updates, and GetTodayOrbsGroup, GetNextOrbsGroup and GetPreviousOrbsGroup move
 * between OrbsGroup values. The two availability flags and their events tell the UI whether
 * another step is possible. Sensor state, battery, buzzer mode, property values, goals, sync time
 * and notifications all arrive as events, not as return values.
 */
using System;
using TalleRix.Core;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Helpers;
using QuaveRia.Core.Models;

namespace QuaveRia.Core.Contracts
{
    public interface IOrbsManager
    {
        void Init();
        event EventHandler<bool> PreviousOrbsAvailabilityChanged;
        event EventHandler<bool> NextOrbsAvailabilityChanged;
        event EventHandler<LBSensorProperties.State> SensorStateChanged;
        event EventHandler<int> BatteryValueChanged;
        event EventHandler<string> InstallNewApplication;
        event EventHandler<LBSensor.BuzzerMode> SensorModeReceived;
        event EventHandler<Tuple<OrbType, int>> TodayOrbsPercentageChanged;
        event EventHandler<SensorPropertyInfo> SensorPropertyValueChanged;
        OrbsGroup TodayOrbs { get; }
        OrbViewType CurrentView { get; set; }
        OrbsGroup CurrentOrbs { get; }

        bool IsNextOrbAvailable { get; set; }

        bool IsPreviousOrbAvailable { get; set; }
        int BatteryValue { get; set; }
        OrbsGroup GetTodayOrbsGroup();
        OrbsGroup GetNextOrbsGroup();
        OrbsGroup GetPreviousOrbsGroup();
        event EventHandler<DateTime> LastSyncedTimeChanged;
        event EventHandler<Tuple<int, int>> GoalsChanged; //(PostureGoal, StepsGoal)
        /// <summary>
        /// The tuple holds a string, an int and a NotificationMessageType. That type has the values
        /// Time, Percent and InsightsReady, where RemainingTime and Percentage are aliases.
        /// </summary>
        event EventHandler<Tuple<string, int, NotificationMessageType>> NotificationMessageChanged;
        
        DateTime LastSyncedDate { get; set; }
        void StartTodayOrbs();
        void StopTodayOrbs();
        /// <summary>
        /// Hourly data is delivered through the OrbsGroup.HourlyFeedDelegate, so the method itself
        /// returns nothing.
        /// </summary>
        void RequestDailyHourlyDataForCurrentOrbs(OrbsGroup.HourlyFeedDelegate hourlyFeedCallback);
        void RegisterSensor();
        void RefreshAllData();
        /// <summary>
        /// Completion of the goal change is signalled only through goalsSetCallback.
        /// </summary>
        void SetCustomGoals(int postureHoursGoal, int stepsGoal, Action goalsSetCallback);
    }
}
