/*
 * Describes a service: its Uuid, its characteristics, and lookup of one characteristic by Uuid.
 */
using System.Collections.ObjectModel;

namespace Peldera.Bluetooth {
    public interface IService {
        Uuid uuid { get; }
        ReadOnlyCollection<ICharacteristic> characteristics { get; } // after service discovery
        ICharacteristic GetCharacteristic(Uuid uuid);
    }

}
