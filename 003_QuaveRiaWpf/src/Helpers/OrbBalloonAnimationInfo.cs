/*
 * New posture hours and steps for an orb balloon animation, with a completion callback.
 */
using System;

namespace QuaveRia.Wpf.Helpers
{
    public class OrbBalloonAnimationInfo
    {
        public int NewPostureHours { get; set; }

        public int NewSteps { get; set; }

        public Action AnimationDone { get; set; }
    }
}
