/*
 * Carries accelerometer configuration as a low-power flag plus rate and scale enum values.
 */
namespace Peldera.Session {
public class AccelerometerSettings {
    public bool lowPower;
    public AccelerometerRate rate;
    public AccelerometerScale scale;
}
}
