/*
 * Base for objects that write themselves into a CBuffer and read themselves back from a byte
 * array, plus static readers that decode one value at outPos and move outPos past it. The readers
 * expect the layout CBuffer.Add produces: raw native-order bytes for numbers and bools,
 * zero-terminated single-byte strings and 16-byte Guids. Each Restore must therefore read its
 * fields in the same order its Save wrote them.
 */
using System;
using System.Text;

namespace braroria
{
    public class CSerialObject
    {
	    /// <summary>
	    /// Subclasses override both; Restore must read from outPos and leave it just after the last
	    /// byte it used.
	    /// </summary>
	    public virtual void Save(CBuffer aBuf){}
	    public virtual void Restore(byte[] aBuf, ref int outPos){}

        /// <summary>
        /// Each reader pins the array at outPos and reinterprets the bytes there, so the caller
        /// must leave enough bytes after outPos for the value's size.
        /// </summary>
        unsafe public static byte RestoreByte(byte[] aBuf, ref int outPos)
        {
            fixed (byte* b = &aBuf[outPos])
            {
                outPos += 1;
                return *b;
            }
        }

        unsafe public static int RestoreInt(byte[] aBuf, ref int outPos)
        {
            fixed (byte* b = &aBuf[outPos])
            {
                outPos += sizeof(int);
		        return *((int*)b);
            }
        }

        unsafe public static long RestoreInt64(byte[] aBuf, ref int outPos)
        {
            fixed (byte* b = &aBuf[outPos])
            {
                outPos += sizeof(long);
                return *((long*)b);
            }
        }

        unsafe public static bool RestoreBool(byte[] aBuf, ref int outPos)
        {
            fixed (byte* b = &aBuf[outPos])
            {
                outPos += 1;
                return *((bool*)b);
            }
        }

        unsafe public static double RestoreDouble(byte[] aBuf, ref int outPos)
        {
            fixed (byte* b = &aBuf[outPos])
            {
                outPos += sizeof(double);
                return *((double*)b);
            }
        }

        unsafe public static short RestoreShort(byte[] aBuf, ref int outPos)
        {
            fixed (byte* b = &aBuf[outPos])
            {
                outPos += sizeof(short);
                return *((short*)b);
            }
        }

        public static string RestoreString(byte[] aBuf, ref int outPos)
        {
            StringBuilder _SB = new StringBuilder();

            // Reads until a zero byte or the array end, one char per byte: "ab" followed by a
            // zero, read at position 0, returns "ab" and moves outPos to 3, past the terminator.
            for (int i = outPos; i < aBuf.Length && aBuf[i] != 0; i++)
                _SB.Append(Convert.ToChar(aBuf[i]));

            outPos += (_SB.Length + 1);

            return _SB.ToString();
        }

        public static Guid RestoreGuid(byte[] aBuf, ref int outPos)
        {
            byte[] _Bytes = new byte[16];

            for (int i = 0; i < 16; i++)
                _Bytes[i] = aBuf[outPos + i];

            Guid _Guid = new Guid(_Bytes);

            outPos += 16;

            return _Guid;
        }

        unsafe public static DateTime RestoreTime(byte[] aBuf, ref int outPos)
        {
            TTime _Time;

            fixed (byte* b = &aBuf[outPos])
            {
                // The TTime layout must match the bytes that were written.
                outPos += sizeof(TTime);
                _Time = *((TTime*)b);
            }

            // Any TTimeType other than UTC_TIME yields a Local DateTime.
            return new DateTime(_Time.Year, _Time.Month, _Time.Day, _Time.Hour, _Time.Minute, _Time.Second, _Time.Millisecond, (_Time.Type == TTimeType.UTC_TIME ? DateTimeKind.Utc : DateTimeKind.Local));
        }
    }
}
