/*
 * Six byte-sized touch settings: low power, ATI target, and the button and wear ATI bases and
 * thresholds.
 */
namespace Peldera.Session {
public class TouchSettings {
    public byte lowPower;
    public byte atiTarget;
    public byte buttonAtiBase;
    public byte buttonThreshold;
    public byte wearAtiBase;
    public byte wearThreshold;
}
}
