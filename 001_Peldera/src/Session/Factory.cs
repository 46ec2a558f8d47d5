using Peldera.Bluetooth;

namespace Peldera.Session
{
    public class Factory
    {
        /// <summary>
        /// Each call returns a new, separate Monitor.
        /// </summary>
        public static IMonitor newMonitor()
        {
            return new Monitor();
        }
    }
}
