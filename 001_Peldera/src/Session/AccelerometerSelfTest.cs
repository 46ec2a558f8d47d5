/*
 * Plain data holder with six public signed 16-bit fields and no behavior.
 */
namespace Peldera.Session {
public class AccelerometerSelfTest {
    public short sx;
    public short sy;
    public short sz;
    public short ax;
    public short ay;
    public short az;
}
}
