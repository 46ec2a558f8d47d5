/*
 * Describes an update image: type, version, revision, length, time, digest, flags and two
 * encrypted byte arrays.
 */
namespace Peldera.Session {
public class UpdateMetadata {
    public byte type;
    public uint version;
    public uint revision;
    public uint length;
    public double time;
    public byte[] digest;
    public uint flags;
    public byte[] encryptedInitialization;
    public byte[] encryptedDigest;
}
}
