/*
 * Onboarding steps; NewOnboardingNavigation carries one of them together with the transition to
 * run.
 */
namespace QuaveRia.Wpf.Enums
{
    public enum NewOnboardingNavigationType
    {
        Initial,
        CreateAccount,
        SignIn,
        Personalize,
        Link,
        Wear,
        CoachVibrations,
        FinalTouches,
        VibrationsOnOff,
        Realign,
        MainWindow
    }
}
