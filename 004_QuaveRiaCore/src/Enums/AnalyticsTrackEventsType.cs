/*
 * Track-event names for analytics. Each Description holds the text sent, and the trailing alias
 * block reuses primary values with matching Descriptions, so a lookup from a value gives the same
 * text whichever name Enum.GetName picks.
 */
using System.ComponentModel;

namespace QuaveRia.Core.Enums
{
    public enum AnalyticsTrackEventsType
    {
        /// <summary>
        /// Implicit numbering starts at 0; Aligned is 7 and ReferAFriend is 16.
        /// </summary>
        [Description("Tapped Orb")]
        OrbPressed,
        [Description("Changed Coaching Time")]
        CoachingTimeChanged,
        [Description("Toggled Posture Alert")]
        PostureAlertToggled,
        [Description("Started Coaching Session")]
        CoachingStarted,
        [Description("Ended Coaching Session")]
        CoachingEnded,
		[Description("Opened App")]
		AppOpen,
		[Description("Finished Onboarding")]
		OnboardingFinished,
		[Description("Aligned")]
		Aligned,
		[Description("Hit Posture Goal")]
		GoalPostureHit,
		[Description("Hit Steps Goal")]
		HitStepsGoal,
		[Description("Changed Posture Goal")]
		GoalPostureChanged,
		[Description("Changed Steps Goal")]
		GoalStepsChanged,
        [Description("Toggled Coach Vibrations")]
        CoachVibrationsToggled,
	    [Description("Changed Coaching Delay")]
        CoachVibrationsChangeDelay,
		[Description("NewUserSignIn")]
		NewUserSignIn,
		[Description("ExistingUserSignIn")]
		ExistingUserSignIn,
        [Description("ReferAFriend")]
        ReferAFriend,
        [Description("Skipped Personalization")]
        PersonalizationDoneSkipped,
        [Description("Finished Personalization")]
        PersonalizationDoneWithInformation,
        /// <summary>
        /// The names the window code uses for the events above; each carries its event's text.
        /// </summary>
        [Description("Tapped Orb")]
        ClickToChangeView = OrbPressed,
        [Description("Changed Coaching Time")]
        CoachChange = CoachingTimeChanged,
        [Description("Finished Onboarding")]
        OnboardingCompleted = OnboardingFinished,
        /// <summary>
        /// Calibrated and OnboardingAlignmentSuccess both alias Aligned, so three names share the
        /// value 7.
        /// </summary>
        [Description("Aligned")]
        Calibrated = Aligned,
        [Description("Aligned")]
        OnboardingAlignmentSuccess = Aligned,
        [Description("NewUserSignIn")]
        CreateAccount = NewUserSignIn,
        [Description("ExistingUserSignIn")]
        SignIn = ExistingUserSignIn,
        /// <summary>
        /// This alias equals ReferAFriend, which is 16. A member appended without an initializer
        /// would get 17 and collide with PersonalizationDoneSkipped.
        /// </summary>
        [Description("ReferAFriend")]
        LiftPromotionViewed = ReferAFriend
    }
}
