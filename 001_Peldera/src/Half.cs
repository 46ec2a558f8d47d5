using System;

namespace Peldera
{
    /// <summary>
    /// IEEE 754 binary16: 1 sign bit, 5 exponent bits, 10 fraction bits. Floats round to the
    /// nearest half, ties to even.
    /// </summary>
    public struct Half
    {
        ushort _bits;

        public Half(float value)
        {
            uint f = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
            uint sign = (f >> 16) & 0x8000;
            int floatExponent = (int)((f >> 23) & 0xff);
            int exponent = floatExponent - 127 + 15;
            uint mantissa = f & 0x7fffff;
            uint bits;
            if (floatExponent == 0xff)
                bits = 0x7c00u | (mantissa != 0 ? 0x200u : 0u);
            else if (exponent >= 0x1f)
                bits = 0x7c00;
            else if (exponent <= 0)
                bits = exponent < -10 ? 0 : Round(mantissa | 0x800000, 14 - exponent);
            else
                bits = Round(((uint)exponent << 23) | mantissa, 13);
            _bits = (ushort)(sign | bits);
        }

        static uint Round(uint value, int shift)
        {
            uint result = value >> shift;
            uint rest = value & ((1u << shift) - 1);
            uint half = 1u << (shift - 1);
            if (rest > half || (rest == half && (result & 1) != 0))
                result++;
            return result;
        }

        public static Half ToHalf(byte[] value, int startIndex)
        {
            return new Half { _bits = BitConverter.ToUInt16(value, startIndex) };
        }

        public static byte[] GetBytes(Half value)
        {
            return BitConverter.GetBytes(value._bits);
        }

        public static explicit operator float(Half value)
        {
            uint sign = (uint)(value._bits & 0x8000) << 16;
            int exponent = (value._bits >> 10) & 0x1f;
            uint mantissa = (uint)(value._bits & 0x3ff);
            if (exponent == 0)
            {
                float subnormal = mantissa / 16777216f;
                return sign != 0 ? -subnormal : subnormal;
            }
            uint bits = exponent == 0x1f
                ? sign | 0x7f800000u | (mantissa << 13)
                : sign | ((uint)(exponent - 15 + 127) << 23) | (mantissa << 13);
            return BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
        }
    }
}
