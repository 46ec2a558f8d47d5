namespace Peldera.Bluetooth {
    /// <summary>
    /// Value holds the bytes from the most recent read or notification.
    /// </summary>
    public interface ICharacteristic {
        Uuid uuid { get; }
        byte[] value { get; } // after read or notify
    }

}
