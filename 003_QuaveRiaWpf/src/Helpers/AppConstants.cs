/*
 * Holds fixed values shared across the WPF app: animation timings, profile input ranges and unit
 * suffixes, sensor timeouts, hex colour strings, sensor icon paths and button widths.
 */
namespace QuaveRia.Wpf.Helpers
{
    public static class AppConstants
    {
        /// <summary>
        /// The arc timings are in milliseconds; the slow revolution of 3400 ms is 1.7 times the
        /// standard 2000 ms.
        /// </summary>
        public const int ArcSpinningMinimumTimeMs = 2000;
        public const int StandardArcGrowRevolutionMs = 2000;
        public const int SlowArcGrowRevolutionMs = 3400;

        /// <summary>
        /// Settings for the count-up animation: a step count, an hour increment for good posture,
        /// and a minimum delay between ticks.
        /// </summary>
        public const int IncrementCountUpAnimationSteps = 7; 
        public const int IncrementCountUpAnimationGoodPostureHours = 1; 
        public const int MinimumDelayBetweenTicksCountUpAnimation = 100;
        
        // Profile Settings Constants
        public const string AgeSuffix = "years";
        /// <summary>
        /// Age bounds go with AgeSuffix, giving a range of 5 to 100 years.
        /// </summary>
        public const int AgeMin = 5;
        public const int AgeMax = 100;

        /// <summary>
        /// Both timeouts are in seconds: 20 for connecting a sensor and 60 for resetting one.
        /// </summary>
        public const int SensorConnectionTimeoutSeconds = 20;
        public const int SensorResetTimeoutSeconds = 60;

        public const string DistanceMetricSuffix = "km";
        public const string DistanceImperialSuffix = "mi";

        public const string HeightMetricSuffix = "cm";
        /// <summary>
        /// Unlike the other suffixes this is a single char rather than a string, and the imperial
        /// range of 2 to 8 goes with it.
        /// </summary>
        public const char HeightImperialSuffix = '\'';
        public const double HeightMetricMin = 60;
        public const double HeightMetricMax = 244;
        public const double HeightImperialMin = 2;
        public const double HeightImperialMax = 8;
        public static int ImageSizeMax = 32;
        public static int MinPasswordSize = 6;
        public const string WeightMetricSuffix = "kg";
        public const string WeightImperialSuffix = "lb";
        /// <summary>
        /// Each unit system has its own pair of weight bounds, so metric and imperial limits are
        /// kept separately.
        /// </summary>
        public const double WeightMetricMin = 25;
        public const double WeightMetricMax = 500;
        public const double WeightImperialMin = 50;
        public const double WeightImperialMax = 999;

        /// <summary>
        /// Colours are stored as "#RRGGBB" hex strings.
        /// </summary>
        public const string BlackColor = "#000000";
        public const string BlueColor = "#709EC8";
        public const string PinkColor = "#FEEAFF";
        public const string LightPinkColor = "#A083CA";
        public const string GreenColor = "#F2FFE9";
        public const string LightGreenColor = "#73C44C";
        public const string GreyColor = "#7898C4";
        public const string LightGreyColor = "#D7D7D7";
        // QuaveRia Branding colors
        public const string PelderaGreenColor = "#6AA743";
        public const string PelderaOrangeColor = "#FF9E19";
        public const string PelderaLightGreenColor = "#A6D9A1";

        /// <summary>
        /// One colour for each sensor connection state, plus one for low battery.
        /// </summary>
        public const string SensorConnected = "#1FA722";
        public const string SensorSearching = "#3B93ED";
        public const string SensorDisconnected = "#C90004";
        public const string SensorLowBattery = "#D37913";

        public const string TextGreenColor = "#139F44";
        public const string TextPinkColor = "#EF2DDC";

        public const string CoachNotificationOffColor = "#74B6D5";
        public const string CoachNotificationOnColor = "#1997D4";
        public const string CoachNotificationOffHighlightColor = "#9ECCE2";
        public const string CoachNotificationOnHighlightColor = "#5EB6E1";

        /// <summary>
        /// Lower threshold for the battery value, given as 20.
        /// </summary>
        public const int BatteryLowerValueThreshold = 20;

        /// <summary>
        /// These icon paths are relative, starting with "../", so they resolve against the base
        /// used by whatever loads them.
        /// </summary>
        public const string SensorIconConnected = "../Resources/Images/icon-connected.png";
        public const string SensorIconLowBattery = "../Resources/Images/icon-lowbattery.png";
        public const string SensorIconNotConnected = "../Resources/Images/icon-notconnected.png";
        public const string SensorIconReconnecting = "../Resources/Images/icon-reconnecting.png";
        public const string SensorIconDongleMissing = "../Resources/Images/icon-donglemissing.png";

        // The directory relative to the WPF deploy location to store Learn images
        public const string LearnImagesFolder = "/learn/";

        /// <summary>
        /// Widths for the Learn navigation buttons; the Next button is 8 wider than the Previous
        /// button.
        /// </summary>
        public const int LearnPreviousButtonWidth = 122;
        public const int LearnNextButtonWidth = 130;
    }
}
