/*
 * One sensing record: a time plus three signed 16-bit values named x, y and z.
 */
namespace Peldera.Session {
public class Sensing {
    public double time;
    public short x;
    public short y;
    public short z;
}
}
