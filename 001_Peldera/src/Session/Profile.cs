using Peldera.Bluetooth;

namespace Peldera.Session {
internal class Profile {

    /// <summary>
    /// 16-bit ids of the bulk transfer characteristics. Host* are written by the host, Peldera*
    /// by the device; the Mtu variants take 19-byte chunks (+0x10, as with the radar ping).
    /// </summary>
    public enum Characteristic : ushort {
        HostControl = 0x0201,
        HostData = 0x0202,
        PelderaControl = 0x0203,
        PelderaData = 0x0204,
        HostDataMtu = 0x0212,
        PelderaDataMtu = 0x0214,
    }

    /// <summary>
    /// Inserts the 16-bit id as four lowercase hex digits into a fixed base UUID, e.g. 0x0001 gives
    /// af120001-31d4-48e8-a1f8-5c09c020ae42.
    /// </summary>
    public Uuid CustomUuid(ushort uuid) {
        return new Uuid(string.Format("af12{0:x4}-31d4-48e8-a1f8-5c09c020ae42", uuid));
    }

    public Uuid CustomUuid(uint uuid) {
        return CustomUuid((ushort)uuid);
    }
}
}
