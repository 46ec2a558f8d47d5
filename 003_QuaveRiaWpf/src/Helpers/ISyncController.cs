namespace QuaveRia.Wpf.Helpers
{
    /// <summary>
    /// Holds the sensor values while a sync runs and animates today's orbs once it is done.
    /// </summary>
    public interface ISyncController
    {
        bool IsSyncing { get; set; }

        bool AnimationInProgress { get; }

        bool WaitForAnimation { get; }

        bool AreTodayOrbsDisplayed { get; set; }
    }
}
