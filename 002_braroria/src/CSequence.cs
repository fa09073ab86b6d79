/*
 * Hands out a thread-safe arithmetic sequence; starting one delta back makes the first Next equal
 * aStart, so (0, 1) yields 0, 1, 2.
 */
namespace braroria
{
    public class CSequence
    {
        int mCurrent;
        int mDelta;

        public CSequence(int aStart = 0, int aDelta = 1)
        {
            mCurrent = aStart - aDelta;
            mDelta = aDelta;
        }

        public int Next
        {
            get
            {
                lock (this)
                {
                    mCurrent += mDelta;
                    return mCurrent;
                }
            }
        }
    }
}
