/*
 * Mode settings: a hold duration plus the vibration cycle count, level, and on and off durations.
 */
namespace Peldera.Session {
public class ModeSettings {
    public double holdDuration;
    public byte vibrateCycles;
    public byte vibrateLevel;
    public double vibrateOnDuration;
    public double vibrateOffDuration;
}
}
