namespace QuaveRia.Wpf.Helpers
{
    /// <summary>
    /// Re-initialises the main view when the main window is shown again.
    /// </summary>
    public class InitMessage
    {
    }

    /// <summary>
    /// Asks the top menu to check the MyFitnessPal link again.
    /// </summary>
    public class MyfitnesspalMessage
    {
    }

    /// <summary>
    /// Asks the top menu to reconnect the sensor.
    /// </summary>
    public class AutoReconnectSensorMessage
    {
    }
}
