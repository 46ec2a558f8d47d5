/*
 * Page-view event names for analytics. Each member's Description holds the text to send, and the
 * last block declares alias names whose values point at the primary members. Because an alias
 * shares its target's number, Enum.GetName or ToString on such a value may return either name.
 * That is why every alias repeats its target's Description: a text lookup by field name gives the
 * same result whichever name is chosen.
 */
using System.ComponentModel;

namespace QuaveRia.Core.Enums
{
    public enum AnalyticsPageEventsType
    {
        /// <summary>
        /// Implicit numbering starts here at 0 and rises by one per primary member: OnboardingLogin
        /// is 2 and OrbsToday is 16.
        /// </summary>
        [Description("OB_Welcome")]
        OnboardingInit,
        [Description("OB_SignUp")]
        OnboardingCreateAccount,
        [Description("OB_SignIn")]
        OnboardingLogin,
        [Description("OB_Personalize")]
        OnboardingPersonalize,
        [Description("OB_WakeUp")]
        OnboardingWakeUp,
        [Description("OB_Link")]
        OnboardingLink,
        [Description("OB_LinkSuccess")]
        OnboardingLinkSuccess,
        [Description("OB_Wear")]
        OnboardingWear,
        [Description("OB_Align")]
        OnboardingAlign,
        [Description("OB_CV_Intro")]
        OnboardingCoachVibrationsIntro,
        [Description("OB_CV_Intro_Buzz")]
        OnboardingCoachVibrationsIntroBuzz,
        [Description("OB_CV_Main")]
        OnboardingCoachVibrationsMain,
        [Description("OB_CV_TestDelay")]
        OnboardingCoachVibrationsTestDelay,
        [Description("OB_FWUpdate")]
        OnboardingFirmwareUpdate,
        [Description("OB_ToggleVib")]
        OnboardingToggleVibrations,
        [Description("OB_Realign")]
        OnboardingRealign,
        [Description("ORBS_Today")]
        OrbsToday,
        [Description("ORBS_Hist")]
        OrbsHistorical,
        [Description("COACH_Instructions")]
        CoachInstructions,
        [Description("COACH_Main")]
        CoachMain,
        [Description("SENSOR_MAIN")]
        SensorPage,
        [Description("SENSOR_BuzzMe")]
        SensorBuzzMe,
        [Description("SENSOR_Profile")]
        SensorProfile,
        [Description("ALIGN_Main")]
        AlignPopup,
        [Description("TRENDS_Hourly")]
        TrendsHourly,
        [Description("TRENDS_Daily")]
        TrendsDaily,
        [Description("ALERT_Main")]
        PostureAlert,
        [Description("GOALS_Main")]
        Goals,
        [Description("PARTNERS_Main")]
        Partners,
        [Description("SET_Main")]
        SettingsMain,
        [Description("SET_Faqs")]
        SettingsFaqs,
        [Description("SET_HowTo")]
        SettingsHowTo,
        [Description("TUT_Alert")]
        TutorialAlert,
        [Description("TUT_Home")]
        TutorialHome,
        [Description("TUT_Tap")]
        TutorialTap,
        [Description("TUT_ClickOrb")]
        TutorialClickOrb,
        [Description("TUT_HourByHour")]
        TutorialHourByHour,
        [Description("TUT_Historical")]
        TutorialHistorical,
        [Description("TUT_Menu")]
        TutorialMenu,
        [Description("TUT_Trends")]
        TutorialTrends,
        [Description("TUT_Coach")]
        TutorialCoach,
        [Description("TUT_CoachTimed")]
        TutorialCoachTimed,
        [Description("TUT_Settings")]
        TutorialSettings,
        [Description("TUT_CoachControl")]
        TutorialCoachControl,
        [Description("TUT_CoachLast")]
        TutorialCoachLast,
        [Description("SUPPORT_Main")]
        Support,
        [Description("SET_Profile")]
        SetProfile,
        [Description("SET_Password")]
        SetPassword,
        [Description("CV_Main")]
        CoachVibrationMainScreen,
        /// <summary>
        /// This member is 49, the last primary value before the LEARN_ group, which runs from
        /// LearnSit at 50 to LearnChallenge at 58.
        /// </summary>
        [Description("OB_FinalTouches")]
        OnboardingFinalTouches,
        /// <summary>
        /// The LEARN_ prefix groups the learn window's pages.
        /// </summary>
        [Description("LEARN_Sit")]
        LearnSit,
        [Description("LEARN_Hydrate")]
        LearnHydrate,
        [Description("LEARN_Stand")]
        LearnStand,
        [Description("LEARN_Reminders")]
        LearnReminders,
        [Description("LEARN_MoveAround")]
        LearnMoveAround,
        [Description("LEARN_AfternoonSlump")]
        LearnAfternoonSlump,
        [Description("LEARN_Tracking")]
        LearnTracking,
        [Description("LEARN_Coach")]
        LearnCoach,
        /// <summary>
        /// This is the last implicitly numbered member, at 58. Inserting a primary member above it
        /// shifts every later value by one, and because the aliases refer to names, not numbers,
        /// they follow their targets.
        /// </summary>
        [Description("LEARN_Challenge")]
        LearnChallenge,
        /// <summary>
        /// The names the window code uses for the pages above; each carries its page's text.
        /// </summary>
        [Description("OB_Welcome")]
        OnboardInitPage = OnboardingInit,
        [Description("OB_SignUp")]
        OnboardCreateAccount = OnboardingCreateAccount,
        [Description("OB_SignIn")]
        OnboardSignIn = OnboardingLogin,
        [Description("OB_Personalize")]
        PersonalizeScreen = OnboardingPersonalize,
        /// <summary>
        /// Two aliases point at OnboardingPersonalize, so three names share the value 3, and all
        /// three must keep the same Description.
        /// </summary>
        [Description("OB_Personalize")]
        OnboardingPersonalizeScreen = OnboardingPersonalize,
        [Description("OB_WakeUp")]
        Pairing1 = OnboardingWakeUp,
        [Description("OB_Link")]
        Pairing2 = OnboardingLink,
        [Description("OB_LinkSuccess")]
        Pairing3 = OnboardingLinkSuccess,
        [Description("OB_CV_Intro")]
        OnboardingCoachVibration = OnboardingCoachVibrationsIntro,
        [Description("OB_CV_Intro_Buzz")]
        OnboardingCoachVibrationsDemo = OnboardingCoachVibrationsIntroBuzz,
        [Description("OB_CV_Main")]
        OnboardingCoachVibrationCustomize = OnboardingCoachVibrationsMain,
        [Description("OB_CV_TestDelay")]
        OnboardingCoachVibrationTest = OnboardingCoachVibrationsTestDelay,
        [Description("OB_ToggleVib")]
        OnboardingVibrationsOnOff = OnboardingToggleVibrations,
        [Description("OB_Realign")]
        OnboardingISeeMyOrbsNow = OnboardingRealign,
        [Description("ORBS_Today")]
        Today = OrbsToday,
        [Description("ORBS_Hist")]
        PrevDay = OrbsHistorical,
        [Description("COACH_Instructions")]
        CoachInfo = CoachInstructions,
        [Description("COACH_Main")]
        CoachStart = CoachMain,
        [Description("ALIGN_Main")]
        Calibration = AlignPopup,
        /// <summary>
        /// This alias equals Support, which is 45. A member appended after it without an
        /// initializer would get 46, the value SetProfile already holds, so any new primary member
        /// needs an explicit value or must be placed before the alias block.
        /// </summary>
        [Description("SUPPORT_Main")]
        SupportLiftSoftwareLinkClicked = Support
    }
}
