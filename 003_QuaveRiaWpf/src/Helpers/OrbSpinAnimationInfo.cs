/*
 * StartAnimation tells whether the orb spin animation should run.
 */
namespace QuaveRia.Wpf.Helpers
{
    public class OrbSpinAnimationInfo
    {
        public bool StartAnimation { get; set; }
    }
}
