/*
 * Version record: major and minor numbers, a revision and a capabilities word.
 */
namespace Peldera.Session {
public class Version {
    public ushort major;
    public ushort minor;
    public uint revision;
    public uint capabilities;
}
}
