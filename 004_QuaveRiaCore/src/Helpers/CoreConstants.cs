/*
 * Collects the fixed values the core code shares: identifiers, default posture and steps
 * thresholds and goals, search and retry limits, a firmware cut-off and coach timing.
 */
namespace QuaveRia.Core.Helpers
{
    /// <summary>
    /// Being const, these values are compiled into each caller, so changing one needs every
    /// dependent assembly rebuilt.
    /// </summary>
    public static class CoreConstants
    {
        public const string AppId = "LB0100-4";

        public const string DiscoveredSensorsPropertyName = "DiscoveredSensors";

        public const double DefaultPostureLowerThreshold = 0.4;

        public const double DefaultPostureUpperThreshold = 0.6;

        /// <summary>
        /// As with posture, the lower steps default stays below the upper one, 500 against 1500.
        /// </summary>
        public const double DefaultStepsLowerThreshold = 500.0;
        public const double DefaultStepsUpperThreshold = 1500.0;
        public const int DefaultPostureGoal = 4;
        public const int DefaultStepsGoal = 10000;

        public const int MaxRelevantOrbsSearch = 30;

        public const string CoachFirstnamePlaceholder = "%first_name";

        public const int MaxTryGettingHistoricalDataDuringRecovery = 10;

        public const int MaxPercentFirmwareBeforeHidingNotification = 97;

        #region Coach constants
        
        public const int CoachSamePostureSentenceDelayMs = 7000;
        public const int CoachingLengthDefaultValue = 300;
        public const int CoachingVibrationTValue = 32000;

        #endregion
    }
}
