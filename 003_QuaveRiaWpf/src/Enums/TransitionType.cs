/*
 * Slide transitions that navigation messages ask for; SlideReverse is used for going back.
 */
namespace QuaveRia.Wpf.Enums
{
    public enum TransitionType
    {
        Slide,
        SlideReverse,
        SlideNoEasing
    }
}
