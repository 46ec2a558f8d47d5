/*
 * Holds the state of one sensor as private fields behind plain get/set properties, with no
 * validation or change notification. LBHourlyJudgements reads several of them: the step baseline
 * and its flag, the newest step time, the posture seconds and the sit tolerances. The nested State
 * enum lists connection stages. PropertyName gives string constants whose text matches property
 * names. Three fields declared at the end carry non-zero defaults: a -1 step baseline and
 * calibrated angles of 90.
 */
using TalleRix.DataModel.Core;
using TalleRix.Globals;

using System;
using System.Timers;

namespace TalleRix.Core
{
    public class LBSensorProperties
    {
        /// <summary>
        /// Identity and access strings; none of them is checked for format and all stay null until
        /// set.
        /// </summary>
        private String sensorOwner;
        private String sensorPassword;
        /// <summary>
        /// Connection stage, defaulting to Closing, the first State member with value 0.
        /// </summary>
        private State sensorState;
        private String sensorPlatform;
        private String sensorId;
        private String hardwareId;
        /// <summary>
        /// Plain flags that stay false until set.
        /// </summary>
        private Boolean promiscousMode;
        private Boolean isConnected;
        /// <summary>
        /// Step, distance and calorie counters default to 0; this class fixes no units for them.
        /// </summary>
        private int totalSteps;
        /// <summary>
        /// When true, LBHourlyJudgements uses StepsUntilLastFullHour as the hour's step baseline;
        /// when false, it estimates the rate from slot counts instead.
        /// </summary>
        private Boolean hasStepsUntilLastFullHour;
        /// <summary>
        /// Divides goodPostureSecsInCurrHour to give the posture score; e.g. 2700 good of 3600
        /// gives 0.75. A value of 0 or less makes the score 0.
        /// </summary>
        private Int32 secondsInCurrentHour;
        /// <summary>
        /// Time of the newest step reading in seconds. It is divided by 3600 and compared with the
        /// current hour to decide whether the steps are stale.
        /// </summary>
        private long newestStepsTLocal;
        /// <summary>
        /// Defaults to DateTime.MinValue until a sync time is set.
        /// </summary>
        private DateTime lastSynced;
        private int runSteps;
        private int walkSteps;
        private int totalDistance;
        private int runningDistance;
        private int walkingDistance;
        private int totalCalories;
        private int walkingCalories;
        private int runningCalories;
        /// <summary>
        /// Posture counters; of these, only GoodPostureSecsInCurrHour is read by
        /// LBHourlyJudgements.
        /// </summary>
        private int currentGoodPostureTime;
        private int totalGoodPostureHours;
        private int goodPostureSecsInCurrHour;
        /// <summary>
        /// Free-form activity text; no set of allowed values is enforced here.
        /// </summary>
        private string currentSensorActivity;

        /// <summary>
        /// Firmware descriptions as reported strings, null until set.
        /// </summary>
        private string baseFirmwareVersion;
        private string baseFirmwareCapabilities;
        private string prmFirmwareVersion;
        /// <summary>
        /// Sit tolerances are offsets around 90. UpdatePostureForSensor subtracts the forward one
        /// and adds the backward one to bound good posture, so 0 for both makes only exactly 90
        /// count as good.
        /// </summary>
        private int currentSitBackwardTolerance;
        private int currentSitForwardTolerance;
        private int currentSitSideTolerance;
        /// <summary>
        /// Slouch and tilt angles are stored as given with no range check.
        /// </summary>
        private int currentSlouchAngle;
        private int currentTiltAngle;
        /// <summary>
        /// Stored as an int, not a bool, so any value can be set; it defaults to 0.
        /// </summary>
        private int buzzerEnabled;
        /// <summary>
        /// Buzzer mode and state use enum types nested in LBSensor and default to their 0 members.
        /// </summary>
        private LBSensor.BuzzerMode buzzerMode;
        private LBSensor.BuzzerState buzzerState;
        /// <summary>
        /// Battery readings default to 0, with no units fixed here.
        /// </summary>
        private Double batteryCharge;
        private Boolean isBatteryCharging;
        private Double batteryTemperature;
        /// <summary>
        /// Defaults to false until set.
        /// </summary>
        private Boolean flashEmpty;
        private string peripheralName;

        public String SensorOwner
        {
            get { return this.sensorOwner; }
            set { this.sensorOwner = value; }
        }

        public String SensorPassword
        {
            get { return this.sensorPassword; }
            set { this.sensorPassword = value; }
        }

        public State SensorState
        {
            get { return this.sensorState; }
            set { this.sensorState = value; }
        }

        public String SensorPlatform
        {
            get { return this.sensorPlatform; }
            set { this.sensorPlatform = value; }
        }

        public String SensorId
        {
            get { return this.sensorId; }
            set { this.sensorId = value; }
        }

        public String HardwareId
        {
            get { return this.hardwareId; }
            set { this.hardwareId = value; }
        }

        public Boolean PromiscousMode
        {
            get { return this.promiscousMode; }
            set { this.promiscousMode = value; }
        }


        public Boolean IsConnected
        {
            get { return this.isConnected; }
            set { this.isConnected = value; }
        }

        public int TotalSteps
        {
            get { return this.totalSteps; }
            set { this.totalSteps = value; }
        }

        /// <summary>
        /// Returns -1 until set, which LBHourlyJudgements treats as no baseline, answering NO_DATA.
        /// </summary>
        public int StepsUntilLastFullHour
        {
            get { return this.stepsUntilLastFullHour; }
            set { this.stepsUntilLastFullHour = value; }
        }

        public Boolean HasStepsUntilLastFullHour
        {
            get { return this.hasStepsUntilLastFullHour; }
            set { this.hasStepsUntilLastFullHour = value; }
        }

        public Int32 SecondsInCurrentHour
        {
            get { return this.secondsInCurrentHour; }
            set { this.secondsInCurrentHour = value; }
        }

        /// <summary>
        /// Seconds value, compared by hour bucket (divided by 3600) against the current time.
        /// </summary>
        public long NewestStepsTLocal
        {
            get { return this.newestStepsTLocal; }
            set { this.newestStepsTLocal = value; }
        }

        public DateTime LastSynced
        {
            get { return this.lastSynced; }
            set { this.lastSynced = value; }
        }

        public int RunSteps
        {
            get { return this.runSteps; }
            set { this.runSteps = value; }
        }

        public int WalkSteps
        {
            get { return this.walkSteps; }
            set { this.walkSteps = value; }
        }

        public int TotalDistance
        {
            get { return this.totalDistance; }
            set { this.totalDistance = value; }
        }

        public int RunningDistance
        {
            get { return this.runningDistance; }
            set { this.runningDistance = value; }
        }

        public int WalkingDistance
        {
            get { return this.walkingDistance; }
            set { this.walkingDistance = value; }
        }

        public int TotalCalories
        {
            get { return this.totalCalories; }
            set { this.totalCalories = value; }
        }

        public int WalkingCalories
        {
            get { return this.walkingCalories; }
            set { this.walkingCalories = value; }
        }

        public int RunningCalories
        {
            get { return this.runningCalories; }
            set { this.runningCalories = value; }
        }

        public int CurrentGoodPostureTime
        {
            get { return this.currentGoodPostureTime; }
            set { this.currentGoodPostureTime = value; }
        }

        public int TotalGoodPostureHours
        {
            get { return this.totalGoodPostureHours; }
            set { this.totalGoodPostureHours = value; }
        }

        /// <summary>
        /// Numerator of the posture score; e.g. 1800 against SecondsInCurrentHour 3600 gives 0.5.
        /// </summary>
        public int GoodPostureSecsInCurrHour
        {
            get { return this.goodPostureSecsInCurrHour; }
            set { this.goodPostureSecsInCurrHour = value; }
        }

        public string CurrentSensorActivity
        {
            get { return this.currentSensorActivity; }
            set { this.currentSensorActivity = value; }
        }

        public string BaseFirmwareVersion
        {
            get { return this.baseFirmwareVersion; }
            set { this.baseFirmwareVersion = value; }
        }
        public string BaseFirmwareCapabilities
        {
            get { return this.baseFirmwareCapabilities; }
            set { this.baseFirmwareCapabilities = value; }
        }
        public string PrmFirmwareVersion
        {
            get { return this.prmFirmwareVersion; }
            set { this.prmFirmwareVersion = value; }
        }
        /// <summary>
        /// Added to 90 to form the upper bound of a good sitting angle.
        /// </summary>
        public int CurrentSitBackwardTolerance
        {
            get { return this.currentSitBackwardTolerance; }
            set { this.currentSitBackwardTolerance = value; }
        }
        /// <summary>
        /// Subtracted from 90 to form the lower bound of a good sitting angle.
        /// </summary>
        public int CurrentSitForwardTolerance
        {
            get { return this.currentSitForwardTolerance; }
            set { this.currentSitForwardTolerance = value; }
        }
        public int CurrentSitSideTolerance
        {
            get { return this.currentSitSideTolerance; }
            set { this.currentSitSideTolerance = value; }
        }
        /// <summary>
        /// Reads 90 from its field initializer, not 0, until set.
        /// </summary>
        public int CurrentCalibratedSittingAngle
        {
            get { return this.currentCalibratedSittingAngle; }
            set { this.currentCalibratedSittingAngle = value; }
        }
        /// <summary>
        /// Likewise starts at 90 until set.
        /// </summary>
        public int CurrentCalibratedStandingAngle
        {
            get { return this.currentCalibratedStandingAngle; }
            set { this.currentCalibratedStandingAngle = value; }
        }
        public int CurrentSlouchAngle
        {
            get { return this.currentSlouchAngle; }
            set { this.currentSlouchAngle = value; }
        }
        public int CurrentTiltAngle
        {
            get { return this.currentTiltAngle; }
            set { this.currentTiltAngle = value; }
        }
        public int BuzzerEnabled
        {
            get { return this.buzzerEnabled; }
            set { this.buzzerEnabled = value; }
        }
        public LBSensor.BuzzerMode BuzzerMode
        {
            get { return this.buzzerMode; }
            set { this.buzzerMode = value; }
        }
        public LBSensor.BuzzerState BuzzerState
        {
            get { return this.buzzerState; }
            set { this.buzzerState = value; }
        }
        public Double BatteryCharge
        {
            get { return this.batteryCharge; }
            set { this.batteryCharge = value; }
        }
        public Boolean IsBatteryCharging
        {
            get { return this.isBatteryCharging; }
            set { this.isBatteryCharging = value; }
        }
        public Double BatteryTemperature
        {
            get { return this.batteryTemperature; }
            set { this.batteryTemperature = value; }
        }
        public Boolean FlashEmpty
        {
            get { return this.flashEmpty; }
            set { this.flashEmpty = value; }
        }

        public string PeripheralName
        {
            get { return this.peripheralName; }
            set { this.peripheralName = value; }
        }

        /// <summary>
        /// Connected and Disconnected are aliases for Open and Closed, so they share those values
        /// and compare equal.
        /// </summary>
        public enum State {
            Closing, Closed, ClosedOnFirmwareUpdate, Opening, Open,
            Connected = Open, Disconnected = Closed, Warning, Wearing, Gone
        }

        /// <summary>
        /// Each constant's text is exactly the name of a property of this class. Several
        /// properties, such as SensorId, HardwareId, BuzzerState and PeripheralName, have no
        /// constant here.
        /// </summary>
        public class PropertyName
        {
            public const string SensorOwner = "SensorOwner";
            public const string SensorPassword = "SensorPassword";
            public const string SensorPlatform = "SensorPlatform";
            public const string TotalSteps = "TotalSteps";
            public const string RunSteps = "RunSteps";
            public const string WalkSteps = "WalkSteps";
            public const string StepsUntilLastFullHour = "StepsUntilLastFullHour";
            public const string LastSynced = "LastSynced";
            public const string TotalDistance = "TotalDistance";
            public const string WalkingDistance = "WalkingDistance";
            public const string RunningDistance = "RunningDistance";
            public const string TotalCalories = "TotalCalories";
            public const string WalkingCalories = "WalkingCalories";
            public const string RunningCalories = "RunningCalories";
            public const string CurrentGoodPostureTime = "CurrentGoodPostureTime";
            public const string TotalGoodPostureHours = "TotalGoodPostureHours";
            public const string SecondsInCurrentHour = "SecondsInCurrentHour";
            public const string GoodPostureSecsInCurrHour = "GoodPostureSecsInCurrHour";

            public const string CurrentSensorActivity = "CurrentSensorActivity";
            public const string CurrentSlouchAngle = "CurrentSlouchAngle";
            public const string CurrentTiltAngle = "CurrentTiltAngle";
            public const string CurrentSitBackwardTolerance = "CurrentSitBackwardTolerance";
            public const string CurrentSitForwardTolerance = "CurrentSitForwardTolerance";
            public const string CurrentSitSideTolerance = "CurrentSitSideTolerance";
            public const string CurrentCalibratedSittingAngle = "CurrentCalibratedSittingAngle";
            public const string CurrentCalibratedStandingAngle = "CurrentCalibratedStandingAngle";
            public const string PrmFirmwareVersion = "PrmFirmwareVersion";
            public const string BaseFirmwareVersion = "BaseFirmwareVersion";
            public const string BuzzerEnabled = "BuzzerEnabled";
            public const string SensorState = "SensorState";
            public const string BatteryCharge = "BatteryCharge";
            public const string IsBatteryCharging = "IsBatteryCharging";
            public const string BatteryTemperature = "BatteryTemperature";
            public const string FlashEmpty = "FlashEmpty";
            public const string BuzzerMode = "BuzzerMode";
        }

        /// <summary>
        /// -1 means no baseline yet; LBHourlyJudgements returns NO_DATA for any negative value.
        /// </summary>
        private int stepsUntilLastFullHour = -1;
        /// <summary>
        /// Calibrated angles start at 90 rather than the int default of 0.
        /// </summary>
        private int currentCalibratedSittingAngle = 90;
        private int currentCalibratedStandingAngle = 90;
    }
}
