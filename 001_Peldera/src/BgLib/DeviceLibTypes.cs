using System.Linq;

namespace Peldera.DeviceLib { }

namespace Peldera.BgLib
{
	/// <summary>
	/// A Bluetooth device address: 6 raw bytes, low byte first as on the wire. Two addresses are
	/// equal when their bytes are, so a decoded address finds the peripheral it was stored for.
	/// </summary>
	public class Address
	{
		public byte[] data;

		public override bool Equals(object obj)
		{
			Address address = obj as Address;
			return address != null && data != null && address.data != null && data.SequenceEqual(address.data);
		}

		public override int GetHashCode()
		{
			int hash = 13;
			if (data != null)
				foreach (byte b in data)
					hash = 17 * hash + b;
			return hash;
		}

		/// <summary>
		/// Printed high byte first, e.g. "06:05:04:03:02:01"; this is the peripheral identifier.
		/// </summary>
		public override string ToString()
		{
			return ByteFormatter.Format(data, ":");
		}
	}

	/// <summary>
	/// A connection handle given by the module. Equal handles are the same connection.
	/// </summary>
	public class Connection
	{
		public byte handle;

		public override bool Equals(object obj)
		{
			Connection connection = obj as Connection;
			return connection != null && connection.handle == handle;
		}

		public override int GetHashCode()
		{
			return handle;
		}

		public override string ToString()
		{
			return handle.ToString();
		}
	}

	/// <summary>
	/// A result code of the module; zero is success.
	/// </summary>
	public class ErrorCode
	{
		public ushort value;

		public bool IsSuccess()
		{
			return value == 0;
		}

		public override string ToString()
		{
			return string.Format("0x{0:x4}", value);
		}
	}

	/// <summary>
	/// A signal strength in dBm as the module sends it: one byte.
	/// </summary>
	public class DBM
	{
		public byte value;

		public override string ToString()
		{
			return value.ToString();
		}
	}
}
