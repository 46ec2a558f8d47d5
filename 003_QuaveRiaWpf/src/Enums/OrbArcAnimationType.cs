/*
 * Speed or easing of the orb arc animation that CircleAnimationInfo requests.
 */
namespace QuaveRia.Wpf.Enums
{
    public enum OrbArcAnimationType
    {
        NoAnimation,
        Standard,
        Fast,
        SlowWithEase
    }
}
