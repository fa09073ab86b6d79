/*
 * Two growable byte buffers: CMemBuffer owns a plain array that is resized by copying, and CBuffer
 * sits on top of it as an append-only writer. CBuffer keeps its own logical length and grows the
 * array in fixed steps. Its typed Add overloads write values as raw bytes in native memory layout,
 * and strings as one byte per char plus a zero terminator, which is the form CSerialObject's
 * Restore helpers read back.
 */
using System;

namespace braroria
{
    public class CMemBuffer
    {
        byte[] mBuffer;

        public CMemBuffer(){mBuffer = new byte[0];}
        public CMemBuffer(int aSize){mBuffer = new byte[aSize];}

        public int Size 
        {
	        get {return mBuffer.Length;}
	        // Resizing allocates a new array and copies the shorter of the two lengths, so
	        // shrinking from 10 to 4 keeps bytes 0..3, and growing from 10 to 20 leaves bytes
	        // 10..19 zero.
	        set
	        {
		        if (mBuffer.Length == value)
			        return;
    	    	
		        byte[] _NewBuffer = new byte[value];

		        Array.Copy(mBuffer, 0, _NewBuffer, 0, mBuffer.Length < _NewBuffer.Length ? mBuffer.Length : _NewBuffer.Length);
		        mBuffer = _NewBuffer;
	        }
        }

        public void Clear(){Size = 0;}

        public byte[] Buffer {get {return mBuffer;} set {mBuffer = value;}}

        public void Write(byte[] aSrcBuf, int aPos)
        {
	        // The array grows to exactly aSrcBuf.Length + aPos when it is too small; writing 3
	        // bytes at position 8 of a 10-byte buffer grows it to 11.
	        int _NewSize = aSrcBuf.Length + aPos;
	
	        if (Size < _NewSize)
		        Size = _NewSize;

	        Array.Copy(aSrcBuf, 0, mBuffer, aPos, aSrcBuf.Length);
        }

        public void Write(byte[] aSrcBuf)
        {
	        Write(aSrcBuf, 0);
        }
    }

    public class CBuffer
    {
        /// <summary>
        /// Logical length of the data written so far; the underlying array is usually longer than
        /// this.
        /// </summary>
        int mSize = 0;
        /// <summary>
        /// Growth step for Add, which must be positive for the growth loop to reach the needed
        /// size.
        /// </summary>
        int mAllocSize = 100;
        CMemBuffer mMemBuffer = new CMemBuffer(10);

        public CBuffer(){}
        public CBuffer(int aAllocSize) {mAllocSize = aAllocSize;}

        public int Size {get {return mSize;}}
        
        public void Clear()
        {
            mMemBuffer.Clear();
            mSize = 0;
        }

        public byte[] Buffer 
        { 
	        // Returns the whole underlying array, including unused capacity past Size, so readers
	        // must stop at Size.
	        get {return mMemBuffer.Buffer;}
	        set
	        {
		        mMemBuffer.Buffer = value;
		        mSize = mMemBuffer.Buffer.Length;
	        }
        }

        public void Add(byte[] aBuf)
        {
	        int _NewSize = mSize + aBuf.Length;

	        // Capacity grows in whole steps of mAllocSize: with capacity 10, mSize 8 and a 5-byte
	        // add, 13 bytes are needed and the array becomes 110.
	        if (mMemBuffer.Size < _NewSize)
		        while (mMemBuffer.Size < _NewSize)
			        mMemBuffer.Size += mAllocSize; 
    	
	        mMemBuffer.Write(aBuf, mSize);
	        mSize += aBuf.Length;
        }

        unsafe public void Add(byte* aPtr, int aSize)
        {
	        byte[] _Buffer = new byte[aSize];
	
	        for (int i = 0; i < aSize; i++)
		        _Buffer[i] = aPtr[i];

	        Add(_Buffer);
        }

        /// <summary>
        /// Writes the value's raw bytes in the machine's byte order: 4 bytes for int, 8 for long
        /// and double, 1 for bool.
        /// </summary>
        unsafe public void Add(int aVal)
        {
            Add((byte*)&aVal, sizeof(int));
        }

        unsafe public void Add(long aVal)
        {
            Add((byte*)&aVal, sizeof(long));
        }

        unsafe public void Add(bool aVal)
        {
            Add((byte*)&aVal, sizeof(bool));
        }
        
        unsafe public void Add(double aVal)
        {
            Add((byte*)&aVal, sizeof(double));
        }

        public void Add(string aVal)
        {
            // Each char becomes one byte, so Convert.ToByte throws for a char above 255; the extra
            // zero byte marks the end for RestoreString.
            byte[] _Bytes = new byte[aVal.Length + 1];

            for (int i = 0; i < aVal.Length; i++)
                _Bytes[i] = Convert.ToByte(aVal[i]);

            _Bytes[aVal.Length] = 0;

            Add(_Bytes);
        }

        public void Add(Guid aVal)
        {
	        Add(aVal.ToByteArray());
        }
    }
}
