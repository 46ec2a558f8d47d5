/*
 * Converts between typed values and their little-endian byte layout in a packet payload.
 * BinaryDecoder takes bytes off the front of its list on each Get call, and BinaryEncoder appends
 * bytes in the matching layout. Each wrapper type uses the same primitive on both sides, so a
 * payload decodes correctly only if the Get calls follow the order of the Put calls. ByteFormatter
 * renders bytes as hex text in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Peldera.BgLib
{
	public class BinaryDecoder
	{
		/// <summary>
		/// Bytes not yet read; every Get removes what it reads from the front, so the list shrinks
		/// as decoding goes on.
		/// </summary>
		public List<byte> data;

		public BinaryDecoder(IEnumerable<byte> data)
		{
			this.data = new List<byte>(data);
		}
		public byte GetUInt8()
		{
			// On an empty list this index throws ArgumentOutOfRangeException.
			byte result = data[0];
			data.RemoveAt(0);
			return result;
		}
		public sbyte GetInt8()
		{
			return (sbyte)GetUInt8();
		}

		public ushort GetUInt16()
		{
			byte[] value = data.GetRange(0, 2).ToArray();
			data.RemoveRange(0, 2);
			// Low byte first, so the bytes 34 12 give 0x1234.
			return (ushort) ((value[1] << 8) | value[0]);
		}

		public Int16 GetInt16()
		{
			return (Int16)GetUInt16();
		}

		public uint GetUInt32()
		{
			byte[] value = data.GetRange(0, 4).ToArray();
			data.RemoveRange(0, 4);
			return (((uint)value[3] << 24) | ((uint)value[2] << 16) | ((uint)value[1] << 8) | value[0]);
		}

		public byte[] GetByteArray()
		{
			// A one-byte length comes first, so an array holds 0 to 255 bytes; if too few bytes
			// remain, GetRange throws.
			byte length = GetUInt8();
			byte[] value = data.GetRange(0, length).ToArray();
			data.RemoveRange(0, length);
			return value;
		}

		public Address GetAddress()
		{
			Address result = new Address();
			// A fixed six bytes with no length prefix, as PutAddress writes them.
			result.data = data.GetRange(0, 6).ToArray();
			data.RemoveRange(0, 6);

			return result;
		}

		public Connection GetConnection()
		{
			return new Connection()
			{
				handle = GetUInt8()
			};
		}

		public ErrorCode GetErrorCode()
		{
			return new ErrorCode()
			{
				value = GetUInt16()
			};
		}

		public DBM GetDBM()
		{
			return new DBM()
			{
				value = GetUInt8()
			};
		}
	}

	public class BinaryEncoder
	{
		public List<byte> data;

		public BinaryEncoder()
		{
			data = new List<byte>();
		}

		public byte[] ToByteArray()
		{
			return data.ToArray();
		}


		public void PutUInt8(byte value) {
			data.Add(value);
		}

		public void PutInt8(sbyte value)
		{
			PutUInt8((byte)value);
		}


		public void PutUInt16(ushort value) {
			data.Add((byte)value);
			data.Add((byte)(value >> 8));
		}

		public void PutInt16(Int16 value)
		{
			PutUInt16((ushort)value);
		}


		public void PutUInt32(uint value) {
			data.Add((byte)value);
			data.Add((byte)(value >> 8));
			data.Add((byte)(value >> 16));
			data.Add((byte)(value >> 24));
		}

		public void PutByteArray(byte[] array) {
			// Only the low eight bits of the length are written, matching the one-byte prefix that
			// GetByteArray reads.
			PutUInt8((byte)array.Length);
			data.AddRange(array);
		}

		public void PutAddress(Address address) {
			data.AddRange(address.data);
		}

		public void PutConnection(Connection connection) {
			PutUInt8(connection.handle);
		}

		public void PutErrorCode(ErrorCode errorCode)
		{
			PutUInt16(errorCode.value);
		}

		public void PutDBM(DBM dbm)
		{
			PutUInt8(dbm.value);
		}
	}

}

namespace Peldera
{
	public class ByteFormatter {
		public static string Format(byte[] data, string separator = " ") {
			StringBuilder bldr = new StringBuilder();
			for (uint i = 0; i < data.Length; i++) {
				// Indexes from the end, so {0x01, 0xab} with ":" gives "ab:01".
				bldr.AppendFormat("{0:x2}{1}", data[data.Length - 1 - i], separator);
			}
			// Drops the separator left after the last byte; with an empty array or an empty
			// separator there is nothing to drop.
			if (data.Length > 0 && !string.IsNullOrEmpty(separator))
				bldr.Remove(bldr.Length - separator.Length, separator.Length);

			return bldr.ToString();
		}
	}
}
