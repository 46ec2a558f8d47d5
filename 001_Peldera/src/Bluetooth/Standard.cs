/*
 * Holds the standard 16-bit GATT attribute type UUIDs as shared static instances: primary service
 * (0x2800), secondary service (0x2801), characteristic declaration (0x2803) and client
 * characteristic configuration descriptor (0x2902).
 */
namespace Peldera.Bluetooth
{
    class Standard
    {
        /// <summary>
        /// Created once and shared through read-only properties, so every caller gets the same
        /// instance.
        /// </summary>
        private static Uuid _primaryServiceUuid = new Uuid("2800");
        public static Uuid primaryServiceUuid
        {
            get
            {
                return _primaryServiceUuid;
            }
        }

        private static Uuid _secondaryServiceUuid = new Uuid("2801");
        public static Uuid secondaryServiceUuid
        {
            get
            {
                return _secondaryServiceUuid;
            }
        }

        private static Uuid _characteristicDeclarationUuid = new Uuid("2803");
        public static Uuid characteristicDeclarationUuid
        {
            get
            {
                return _characteristicDeclarationUuid;
            }
        }

        /// <summary>
        /// Used to find the descriptor written when notifications are switched on or off.
        /// </summary>
        private static Uuid _clientCharacteristicConfigurationUuid = new Uuid("2902");
        public static Uuid clientCharacteristicConfigurationUuid
        {
            get
            {
                return _clientCharacteristicConfigurationUuid;
            }
        }
    }
}
