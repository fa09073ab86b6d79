/*
 * Holds a time split into Int16 fields, from year down to millisecond, plus a tag marking it as
 * UTC or local.
 */
using System;

namespace braroria
{
	/// <summary>
	/// TTime represents any time
	/// </summary>
	public struct TTime
	{
        public Int16 Year;
        public Int16 Month;
        public Int16 Day;
        public Int16 Hour;
        public Int16 Minute;
        public Int16 Second;
        public Int16 Millisecond;
        public TTimeType Type;
	}

	public enum TTimeType
    {
        UTC_TIME,
        LOCAL_TIME
    };
}
