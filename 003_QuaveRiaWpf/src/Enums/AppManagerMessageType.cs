/*
 * Kinds of app-manager request: one to show the current window, switch windows or open a named
 * window, and one to exit.
 */
namespace QuaveRia.Wpf.Enums
{
    public enum AppManagerMessageType
    {
        ShowCurrentWindow,
        SwitchToMainWindow,
        SwitchToOnbloarding,
        ShowAboutWindow,
        ShowPostureAlertWindow,
        ShowAlignWindow,
        ShowLearnWindow,
        ShowChangePasswordWindow,
        ShowPersonalizeWindow,
        ShowLinkWindow,
        ShowMyFitnessPalWindow,
        ShowChangeGoalsWindow,
        ShowCoachVibrations,
        ExitApplication
    }
}
