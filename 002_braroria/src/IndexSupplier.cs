/*
 * Hands out the smallest free integer index and takes indexes back, under a lock so threads can
 * share one supplier; CIndexInstance holds one index from construction until Dispose.
 */
using System;
using System.Collections;

namespace braroria
{
    public class CIndexSupplier
    {
        /// <summary>
        /// Slot i holds i while index i is taken, and null while it is free.
        /// </summary>
        ArrayList mIndexList = new ArrayList();

        public int AllocIndex()
        {
            lock (mIndexList)
            {
                for (int i = 0; i < mIndexList.Count; i++)
                    if (mIndexList[i] == null)
                    {
                        mIndexList[i] = i;
                        return i;
                    }

                mIndexList.Add(mIndexList.Count);
                return mIndexList.Count - 1;
            }
        }

        public void FreeIndex(int aIndex)
        {
            lock (mIndexList)
            {
                if (aIndex < mIndexList.Count)
                    mIndexList[aIndex] = null;

                // Trailing free slots are dropped: with 0, 1 and 2 taken, freeing 1 and then 2
                // leaves only slot 0, and the next AllocIndex returns 1.
                while (mIndexList.Count > 0 && mIndexList[mIndexList.Count - 1] == null)
                    mIndexList.RemoveAt(mIndexList.Count - 1);
            }
        }
    }

	public class CIndexInstance
	{
	    CIndexSupplier mSupplier;
        int mIndex;

        public CIndexInstance(CIndexSupplier aSupplier)
        {
            mSupplier = aSupplier;
            mIndex = mSupplier.AllocIndex();
        }
        
        public void Dispose()
        {
            mSupplier.FreeIndex(mIndex);
        }

        public int Index {get {return mIndex;}}
	}

}
