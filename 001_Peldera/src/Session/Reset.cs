/*
 * Records a reset as a numeric cause code and a time.
 */
namespace Peldera.Session {
public class Reset {
    public uint cause;
    public double time;
}
}
