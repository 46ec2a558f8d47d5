using System.ComponentModel;

namespace QuaveRia.Core.Enums
{
    /// <summary>
    /// Each Description holds the page name as text. Renaming a member leaves that text unchanged.
    /// </summary>
    public enum AnalyticsPageEventsType
    {
        /// <summary>
        /// The OB_ prefix groups the onboarding pages.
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
        /// <summary>
        /// The CV pages belong to onboarding for coach vibrations.
        /// </summary>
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
        /// <summary>
        /// This text is all uppercase, unlike the other page names.
        /// </summary>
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
        /// <summary>
        /// The TUT_ prefix groups the tutorial pages.
        /// </summary>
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
        /// <summary>
        /// SetProfile and SetPassword use the SET_ prefix shared with the settings pages.
        /// </summary>
        [Description("SET_Profile")]
        SetProfile,
        [Description("SET_Password")]
        SetPassword,
        /// <summary>
        /// This differs from OB_CV_Main, the page shown during onboarding.
        /// </summary>
        [Description("CV_Main")]
        CoachVibrationMainScreen
    }
}
