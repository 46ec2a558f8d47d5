/*
 * Views of the coach vibrations window that CoachVibrationsNavigation carries.
 */
namespace QuaveRia.Wpf.Enums
{
    public enum CoachVibrationsNavigationType
    {
        Settings,
        TestDelay
    }
}
