/*
 * A growable byte buffer for building and parsing binary messages. Reads go through a cursor,
 * `_index`, which starts at 0 and moves forward; writes always append to the end of the buffer and
 * ignore the cursor. Multi-byte integers, floats and the length field follow the current
 * byteOrder, which defaults to big-endian. An outgoing message is built in order: Start writes a
 * 6-byte header with a zero length placeholder, the Put methods append the payload, and Complete
 * fills in the length and appends a 16-bit CRC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;

namespace Peldera.Session
{
    public class Packet
    {
        public enum ByteOrder
        {
            BigEndian,
            LittleEndian
        };

        /// <summary>
        /// Returns a new array holding the whole buffer, including bytes the cursor has already
        /// passed, so changing the array does not change the packet.
        /// </summary>
        public byte[] data
        {
            get
            {
                return _data.ToArray();
            }
        }

        /// <summary>
        /// Affects only reads and writes made after it is set, so a packet can switch byte order
        /// partway through.
        /// </summary>
        public ByteOrder byteOrder
        {
            get
            {
                return _byteOrder;
            }
            set
            {
                _byteOrder = value;
            }
        }

        public Packet()
        {
            _data = new List<byte>();
            _byteOrder = ByteOrder.BigEndian;
        }

        /// <summary>
        /// Copies the input into a private list; the cursor starts at 0, the first byte.
        /// </summary>
        public Packet(IEnumerable<byte> data)
        {
            _data = new List<byte>(data);
            _byteOrder = ByteOrder.BigEndian;
        }

        private Exception IndexOutOfBoundsException()
        {
            return new Exception("index out of bounds");
        }

        /// <summary>
        /// Measures from the read cursor, not from the start of the buffer: with 10 bytes and the
        /// cursor at 8, a request for 2 passes and a request for 3 throws. A failed check leaves
        /// the cursor where it was.
        /// </summary>
        void CheckCapacity(int n)
        {
            if (_index + n > _data.Count())
            {
                throw IndexOutOfBoundsException();
            }
        }

        public int GetRemaining()
        {
            return _data.Count() - _index;
        }

        public void Skip(int n)
        {
            CheckCapacity(n);
            _index += n;
        }

        public bool GetBool()
        {
            return GetUInt8() != 0;
        }

        public byte GetUInt8()
        {
            CheckCapacity(1);
            return _data[_index++];
        }

        /// <summary>
        /// The high byte comes first in big-endian order: bytes 0x12 0x34 give 0x1234, and in
        /// little-endian order they give 0x3412.
        /// </summary>
        public ushort GetUInt16()
        {
            CheckCapacity(2);
            uint h, l;
            if (_byteOrder == ByteOrder.BigEndian)
            {
                h = _data[_index++];
                l = _data[_index++];
            }
            else
            {
                l = _data[_index++];
                h = _data[_index++];
            }
            return (ushort)((h << 8) | l);
        }

        public uint GetUInt32()
        {
            CheckCapacity(4);
            uint b3, b2, b1, b0;
            if (_byteOrder == ByteOrder.BigEndian)
            {
                b3 = _data[_index++];
                b2 = _data[_index++];
                b1 = _data[_index++];
                b0 = _data[_index++];
            }
            else
            {
                b0 = _data[_index++];
                b1 = _data[_index++];
                b2 = _data[_index++];
                b3 = _data[_index++];
            }
            return (b3 << 24) | (b2 << 16) | (b1 << 8) | b0;
        }

        public ulong GetUInt64()
        {
            CheckCapacity(8);
            ulong b7, b6, b5, b4, b3, b2, b1, b0;
            if (_byteOrder == ByteOrder.BigEndian)
            {
                b7 = _data[_index++];
                b6 = _data[_index++];
                b5 = _data[_index++];
                b4 = _data[_index++];
                b3 = _data[_index++];
                b2 = _data[_index++];
                b1 = _data[_index++];
                b0 = _data[_index++];
            }
            else
            {
                b0 = _data[_index++];
                b1 = _data[_index++];
                b2 = _data[_index++];
                b3 = _data[_index++];
                b4 = _data[_index++];
                b5 = _data[_index++];
                b6 = _data[_index++];
                b7 = _data[_index++];
            }
            return (b7 << 56) | (b6 << 48) | (b5 << 40) | (b4 << 32) | (b3 << 24) | (b2 << 16) | (b1 << 8) | b0;
        }

        public float GetFloat16()
        {
            byte[] bytes = GetData(2);
            // BitConverter works in the host's byte order, so the bytes are reversed only when the
            // host order differs from the packet order.
            if ((BitConverter.IsLittleEndian) != (_byteOrder == ByteOrder.LittleEndian))
            {
                Array.Reverse(bytes);
            }
            Half h = Half.ToHalf(bytes, 0);
            return (float)h;
        }

        public float GetFloat32()
        {
            byte[] bytes = GetData(4);
            if ((BitConverter.IsLittleEndian) != (_byteOrder == ByteOrder.LittleEndian))
            {
                Array.Reverse(bytes);
            }
            return BitConverter.ToSingle(bytes, 0);
        }

        public double GetFloat64()
        {
            byte[] bytes = GetData(8);
            if ((BitConverter.IsLittleEndian) != (_byteOrder == ByteOrder.LittleEndian))
            {
                Array.Reverse(bytes);
            }
            return BitConverter.ToDouble(bytes, 0);
        }

        /// <summary>
        /// Reads 4 bytes of whole seconds and then a 2-byte fraction in units of 1/64000 s: s=2 and
        /// x=32000 give 2.5.
        /// </summary>
        public double GetTimeInterval()
        {
            uint s = GetUInt32();
            ushort x = GetUInt16();
            double r = s + (x / 64000.0);
            return r;
        }

        public byte[] GetData(int length)
        {
            CheckCapacity(length);
            byte[] r = _data.GetRange(_index, length).ToArray();
            _index += length;
            return r;
        }

        /// <summary>
        /// Scans from the cursor for a zero terminator and decodes the bytes before it as UTF-8.
        /// The extra increment steps past the terminator. If no zero byte is found, it throws and
        /// the cursor does not move. A zero at the cursor gives an empty string.
        /// </summary>
        public string GetString()
        {
            int count = _data.Count();
            for (int i = _index; i < count; i++)
            {
                if (_data[i] == 0)
                {
                    var a = System.Text.Encoding.UTF8.GetString(GetData(i - _index));
                    _index += 1;
                    return a;
                }
            }
            throw IndexOutOfBoundsException();
        }

        /// <summary>
        /// The length prefix is a single byte, so a string can be at most 255 encoded bytes.
        /// </summary>
        public string GetUTF8()
        {
            int n = GetUInt8();
            CheckCapacity(n);
            return Encoding.UTF8.GetString(GetData(n));
        }

        /// <summary>
        /// Writes the 6-byte header: two marker bytes, the 16-bit type and a zero length that
        /// Complete later overwrites. It assumes the packet is empty; otherwise the header will not
        /// be at offset 0, where Complete expects it.
        /// </summary>
        public void Start(UInt16 type)
        {
            PutUInt8((byte)'Z');
            PutUInt8((byte)'O');
            PutUInt16(type);
            PutUInt16(0);
        }

        public void PutBool(bool value)
        {
            PutUInt8((byte)(value ? 1 : 0));
        }

        public void PutUInt8(byte value)
        {
            _data.Add(value);
        }

        public void PutUInt16(ushort value)
        {
            if (_byteOrder == ByteOrder.BigEndian)
            {
                _data.Add((byte)((value >> 8) & 0xff));
                _data.Add((byte)((value >> 0) & 0xff));
            }
            else
            {
                _data.Add((byte)((value >> 0) & 0xff));
                _data.Add((byte)((value >> 8) & 0xff));
            }
        }

        public void PutUInt32(uint value)
        {
            if (_byteOrder == ByteOrder.BigEndian)
            {
                _data.Add((byte)((value >> 24) & 0xff));
                _data.Add((byte)((value >> 16) & 0xff));
                _data.Add((byte)((value >> 8) & 0xff));
                _data.Add((byte)((value >> 0) & 0xff));
            }
            else
            {
                _data.Add((byte)((value >> 0) & 0xff));
                _data.Add((byte)((value >> 8) & 0xff));
                _data.Add((byte)((value >> 16) & 0xff));
                _data.Add((byte)((value >> 24) & 0xff));
            }
        }

        public void PutUInt64(ulong value)
        {
            if (_byteOrder == ByteOrder.BigEndian)
            {
                _data.Add((byte)((value >> 56) & 0xff));
                _data.Add((byte)((value >> 48) & 0xff));
                _data.Add((byte)((value >> 40) & 0xff));
                _data.Add((byte)((value >> 32) & 0xff));
                _data.Add((byte)((value >> 24) & 0xff));
                _data.Add((byte)((value >> 16) & 0xff));
                _data.Add((byte)((value >> 8) & 0xff));
                _data.Add((byte)((value >> 0) & 0xff));
            }
            else
            {
                _data.Add((byte)((value >> 0) & 0xff));
                _data.Add((byte)((value >> 8) & 0xff));
                _data.Add((byte)((value >> 16) & 0xff));
                _data.Add((byte)((value >> 24) & 0xff));
                _data.Add((byte)((value >> 32) & 0xff));
                _data.Add((byte)((value >> 40) & 0xff));
                _data.Add((byte)((value >> 48) & 0xff));
                _data.Add((byte)((value >> 56) & 0xff));
            }
        }

        public void PutFloat16(float value)
        {
            Half v = new Half(value);
            byte[] bytes = Half.GetBytes(v);
            if ((BitConverter.IsLittleEndian) != (_byteOrder == ByteOrder.LittleEndian))
            {
                Array.Reverse(bytes);
            }
            PutData(bytes);
        }

        public void PutFloat32(float value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if ((BitConverter.IsLittleEndian) != (_byteOrder == ByteOrder.LittleEndian))
            {
                Array.Reverse(bytes);
            }
            PutData(bytes);
        }

        public void PutFloat64(double value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if ((BitConverter.IsLittleEndian) != (_byteOrder == ByteOrder.LittleEndian))
            {
                Array.Reverse(bytes);
            }
            PutData(bytes);
        }

        /// <summary>
        /// Splits the value into whole seconds and a millisecond fraction scaled by 64 to match
        /// GetTimeInterval. For 2.5: s=2, u=0.5, x=500*64=32000, which reads back as 2.5. The
        /// largest fraction is 999*64=63936, which fits in a ushort. Anything finer than a
        /// millisecond is truncated.
        /// </summary>
        public void PutTimeInterval(double value)
        {
            uint s = (uint)value;
            double u = value - s;

            uint x = (uint)(u * 1000);
            x *= 64;

            PutUInt32(s);
            PutUInt16((ushort)x);
        }

        /// <summary>
        /// Appends at the end whatever the cursor position, so writing never disturbs data still
        /// waiting to be read.
        /// </summary>
        public void PutData(byte[] value)
        {
            _data.InsertRange(_data.Count(), value);
        }

        public void PutString(string value)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(value);
            PutData(data);
            PutUInt8(0);
        }

        public void PutUTF8(string value)
        {
            byte[] data = Encoding.UTF8.GetBytes(value);
            PutUInt8((byte)data.Count());
            PutData(data);
        }

        /// <summary>
        /// The capacity check is measured from the read cursor, so with the cursor at 0 it only
        /// requires the 6-byte header to exist. The length counts only the bytes after the header:
        /// Start plus one PutUInt32 gives 10 bytes and l=4, written big-endian as 00 04 at offsets
        /// 4 and 5.
        /// </summary>
        public void Complete()
        {
            CheckCapacity(6);
            int l = _data.Count() - 6;
            int i = 4;
            if (_byteOrder == ByteOrder.BigEndian)
            {
                _data[i] = (byte)(l >> 8);
                _data[i+1] = (byte)(l >> 0);
            }
            else
            {
                _data[i+1] = (byte)(l >> 8);
                _data[i] = (byte)(l >> 0);
            }
            // The CRC covers the header, including the length just written, and the payload. It is
            // appended afterwards, so it is not counted in the length field, and it uses the
            // packet's byte order.
            UInt16 crc = Crc.Crc16(_data.ToArray());
            PutUInt16(crc);
        }

        private List<byte> _data;
        /// <summary>
        /// Read cursor, shared by every Get method; Put methods and Complete never move it.
        /// </summary>
        private int _index;
        private ByteOrder _byteOrder;
    }
}
