/*
 * Names of the three storyboards a crumb animation can run.
 */
namespace QuaveRia.Wpf.Enums
{
    public enum CrumbAnimationType
    {
        HideCrumbsStoryboard,
        ExpandMainCrumbStoryboard,
        CenterInitializeStoryboard
    }
}
