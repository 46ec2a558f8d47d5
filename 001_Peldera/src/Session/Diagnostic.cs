/*
 * One diagnostic record: a time, a 16-bit type code, raw argument bytes and JSON text.
 */
namespace Peldera.Session {
public class Diagnostic {
    public double time;
    public ushort type;
    public byte[] args;
    public string json;
}
}
