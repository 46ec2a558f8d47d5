/*
 * Static helpers that hand out a new Manager as IManager and a new Dongle as IDongle.
 */
namespace Peldera.Bluetooth
{
    public class Factory
    {
        public static IManager newDefaultManager()
        {
            return new Manager();
        }

        public static IDongle newDongle()
        {
            return new Dongle();
        }
    }
}
