using Peldera.Bluetooth;

namespace Peldera.Session {
internal class Profile {

    /// <summary>
    /// Inserts the 16-bit id as four lowercase hex digits into a fixed base UUID, e.g. 0x0001 gives
    /// af120001-31d4-48e8-a1f8-5c09c020ae42.
    /// </summary>
    public Uuid CustomUuid(ushort uuid) {
        return new Uuid(string.Format("af12{0:x4}-31d4-48e8-a1f8-5c09c020ae42", uuid));
    }
}
}
