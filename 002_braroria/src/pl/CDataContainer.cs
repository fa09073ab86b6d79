/*
 * Typed value holders that convert between int, long, double, bool, string, DateTime and Guid
 * forms and serialize themselves into a CBuffer. A static registry maps each type name to a
 * creator, and CreateDataContainer builds a fresh container from a name, so types must be
 * registered before any lookup. The base CDataContainer is the "void" type: its getters return
 * neutral defaults, its setters ignore input, and it saves and restores through the string form,
 * which the string and branch containers inherit. The numeric, bool, date and Guid containers
 * write binary forms instead.
 */
using System;
using System.Collections;

namespace braroria.pl
{
    public class CDataContainerCreator
    {
        public virtual CDataContainer Create() { return new CDataContainer(); }
    }

    public class CBranchDataContainerCreator : CDataContainerCreator
    {
        public override CDataContainer Create()
        {
            return new CBranchDataContainer();
        }
    }

    public class CLongDataContainerCreator : CDataContainerCreator
    {
        public override CDataContainer Create()
        {
            return new CLongDataContainer();
        }
    }

    public class CInt64DataContainerCreator : CDataContainerCreator
    {
        public override CDataContainer Create()
        {
            return new CInt64DataContainer();
        }
    }

    public class CBoolDataContainerCreator : CDataContainerCreator
    {
        public override CDataContainer Create()
        {
            return new CBoolDataContainer();
        }
    }

    public class CDoubleDataContainerCreator : CDataContainerCreator
    {
        public override CDataContainer Create()
        {
            return new CDoubleDataContainer();
        }
    }

    public class CStringDataContainerCreator : CDataContainerCreator
    {
        public override CDataContainer Create()
        {
            return new CStringDataContainer();
        }
    }

    public class CDateTimeDataContainerCreator : CDataContainerCreator
    {
        public override CDataContainer Create()
        {
            return new CDateTimeDataContainer();
        }
    }

    public class CUIDDataContainerCreator : CDataContainerCreator
    {
        public override CDataContainer Create()
        {
            return new CUIDDataContainer();
        }
    }

    public class CDataContainer : CSerialObject
    {
        /// <summary>
        /// Type names used as registry keys and returned by GetType.
        /// </summary>
        public const string TypeVoid = "void";
        public const string TypeBranch = "branch";
        public const string TypeLong = "long";
        public const string TypeInt64 = "int64";
        public const string TypeBool = "bool";
        public const string TypeDouble = "double";
        public const string TypeString = "string";
        public const string TypeDate = "date";
        public const string TypeUID = "uid";

        /// <summary>
        /// Creator registry shared across the process; registering a type name again replaces its
        /// creator, so a later Start can register the types once more.
        /// </summary>
        static Hashtable mCreators = new Hashtable();

        /// <summary>
        /// Writes the string form with a zero terminator; containers that do not override Save,
        /// such as the string and branch ones, use this.
        /// </summary>
        public override void Save(CBuffer aBuf)
        {
            aBuf.Add(GetStringValue());
        }

        /// <summary>
        /// Hands the zero-terminated text to SetStringValue, which the void and branch containers
        /// ignore.
        /// </summary>
        public override void Restore(byte[] aBuf, ref int outPos)
        {
            SetStringValue(RestoreString(aBuf, ref outPos));
        }

        /// <summary>
        /// This hides object.GetType(): through a CDataContainer reference it returns the type name
        /// string, not a System.Type.
        /// </summary>
        public virtual string GetType(){return TypeVoid;}
        
        public virtual int GetLongValue(){return 0;}
        public virtual void SetLongValue(int aValue){}
        
        /// <summary>
        /// Reinterprets the int bits, so -1 becomes 4294967295.
        /// </summary>
        public virtual UInt32 GetULongValue() { return (UInt32)GetLongValue(); }
        public virtual void SetULongValue(UInt32 aValue) {}

        /// <summary>
        /// Widens the int form, so a container without its own 64-bit value reports its 32-bit one.
        /// </summary>
        public virtual long GetInt64Value() { return GetLongValue(); }
        public virtual void SetInt64Value(long aValue) { }

        public virtual double GetDoubleValue(){return 0;}
        public virtual void SetDoubleValue(double aValue){}
        
        public virtual bool GetBoolValue(){return false;}
        public virtual void SetBoolValue(bool aValue){}
        
        public virtual string GetStringValue(){return "";}
        public virtual void SetStringValue(string aValue){}

        /// <summary>
        /// The default returns the current time on each call.
        /// </summary>
        public virtual DateTime GetDateTimeValue() { return DateTime.Now; }
        public virtual void SetDateTimeValue(DateTime aValue){}

        /// <summary>
        /// Goes through ToString, so a subclass without its own SetValue parses the value's text.
        /// </summary>
        public virtual void SetValue(object aValue){SetStringValue(aValue.ToString());}

        public static void RegisterDataType(string aType, CDataContainerCreator aCreator)
        {
            lock (mCreators)
            {
                mCreators[aType] = aCreator;
            }
        }

        public static CDataContainer CreateDataContainer(string aType)
        {
            lock (mCreators)
            {
                // An unregistered name throws, and because Create also runs under the lock,
                // creation is serialized across threads.
                if (mCreators.Contains(aType))
                    return ((CDataContainerCreator)mCreators[aType]).Create();
                else
                    throw new Exception("Type '" + aType + "' has been not registered");
            }
        }
    }

    public class CBranchDataContainer : CDataContainer
    {
        /// <summary>
        /// Holds no value, so it saves as an empty string, which is a single zero byte.
        /// </summary>
        public override string GetType(){return TypeBranch;}
    }

    public class CLongDataContainer : CDataContainer
    {
        int mValue = 0;

        public override string GetType(){return TypeLong;}

        public override void Save(CBuffer aBuf)
        {
            // Four bytes in native order, read back by RestoreInt.
            aBuf.Add(mValue);
        }

        public override void Restore(byte[] aBuf, ref int outPos)
        {
            mValue = RestoreInt(aBuf, ref outPos);
        }

        public override int GetLongValue()
        {
            return mValue;
        }

        public override void SetLongValue(int aValue)
        {
            mValue = aValue;
        }

        public override void SetULongValue(uint aValue)
        {
            // The cast keeps the bits, so 4294967295 is stored as -1.
            mValue = (int)aValue;
        }
        
        public override double GetDoubleValue(){return mValue;}
        /// <summary>
        /// Truncates toward zero: 2.9 becomes 2 and -2.9 becomes -2.
        /// </summary>
        public override void SetDoubleValue(double aValue){mValue = (int)aValue;}
        public override bool GetBoolValue(){return mValue != 0;}
        public override void SetBoolValue(bool aValue)
        {
            mValue = aValue ? 1 : 0;
        }
        
        public override string GetStringValue()
        {
            return mValue.ToString();
        }

        public override void SetStringValue(string aValue)
        {
            // Convert.ToInt32 throws on non-numeric text and turns null into 0.
            mValue = Convert.ToInt32(aValue);
        }

        public override void SetValue(object aValue)
        {
            SetLongValue(Convert.ToInt32(aValue));
        }
    }

    public class CInt64DataContainer : CDataContainer
    {
        long mValue = 0;

        public override string GetType() { return TypeInt64; }

        public override void Save(CBuffer aBuf)
        {
            // Eight bytes, read back by RestoreInt64.
            aBuf.Add(mValue);
        }

        public override void Restore(byte[] aBuf, ref int outPos)
        {
            mValue = RestoreInt64(aBuf, ref outPos);
        }

        public override int GetLongValue()
        {
            // Keeps only the low 32 bits, so 4294967297 becomes 1.
            return (int)mValue;
        }

        public override void SetLongValue(int aValue)
        {
            mValue = aValue;
        }

        public override long GetInt64Value()
        {
            return mValue;
        }

        public override void SetInt64Value(long aValue)
        {
            mValue = aValue;
        }

        public override void SetULongValue(uint aValue)
        {
            // A uint is widened without a sign change, so 4294967295 stays 4294967295, unlike in
            // the 32-bit container.
            mValue = aValue;
        }

        public override double GetDoubleValue() { return mValue; }
        public override void SetDoubleValue(double aValue) { mValue = (long)aValue; }
        public override bool GetBoolValue() { return mValue != 0; }
        public override void SetBoolValue(bool aValue)
        {
            mValue = aValue ? 1 : 0;
        }

        public override string GetStringValue()
        {
            return mValue.ToString();
        }

        public override void SetStringValue(string aValue)
        {
            mValue = Convert.ToInt64(aValue);
        }

        public override void SetValue(object aValue)
        {
            SetInt64Value(Convert.ToInt64(aValue));
        }
    }

    public class CDoubleDataContainer : CDataContainer
    {
        double mValue = 0.0;
        
        public override string GetType(){return TypeDouble;}

        public override void Save(CBuffer aBuf)
        {
            // The double's eight bytes, read back by RestoreDouble.
            aBuf.Add(mValue); 
        }

        public override void Restore(byte[] aBuf, ref int outPos)
        {
            mValue = RestoreDouble(aBuf, ref outPos);
        }

        /// <summary>
        /// The cast truncates toward zero.
        /// </summary>
        public override int GetLongValue(){return (int)mValue;}
        public override void SetLongValue(int aValue){mValue = aValue;}
        public override void SetULongValue(uint aValue)
        {
            mValue = aValue;
        }
        public override double GetDoubleValue(){return mValue;}
        public override void SetDoubleValue(double aValue){mValue = aValue;}
        public override bool GetBoolValue(){return mValue != 0;}
        public override void SetBoolValue(bool aValue)
        {
            mValue = aValue ? 1 : 0;
        }

        public override string GetStringValue()
        {
            return mValue.ToString();
        }

        public override void SetStringValue(string aValue)
        {
            mValue = Convert.ToDouble(aValue);
        }

        public override void SetValue(object aValue)
        {
            SetDoubleValue(Convert.ToDouble(aValue));
        }
    }

    public class CBoolDataContainer : CDataContainer
    {
	    bool mValue = false;

        public override string GetType(){return TypeBool;}

        public override void Save(CBuffer aBuf)
        {
            // One byte, read back by RestoreBool.
            aBuf.Add(mValue);
        }

        public override void Restore(byte[] aBuf, ref int outPos)
        {
            mValue = RestoreBool(aBuf, ref outPos);
        }

        public override int GetLongValue()
        {
            // True reads as 1 and false as 0, and GetDoubleValue returns the same number.
            return mValue ? 1 : 0;
        }

        public override void SetLongValue(int aValue)
        {
            // Integer input goes through SetDoubleValue, where 0 gives false and any other value
            // gives true.
            SetDoubleValue(aValue);
        }
        public override void SetULongValue(uint aValue)
        {
            SetDoubleValue(aValue);
        }
        
        public override double GetDoubleValue(){return GetLongValue();}
        public override void SetDoubleValue(double aValue) { mValue = (aValue == 0 ? 0 : 1) != 0; }
        public override bool GetBoolValue(){return mValue;}
        public override void SetBoolValue(bool aValue){mValue = aValue;}

        public override string GetStringValue()
        {
            // Produces "True" or "False"; Convert.ToBoolean in SetStringValue accepts those in any
            // letter case and throws on other text.
            return mValue.ToString();
        }

        public override void SetStringValue(string aValue)
        {
            mValue = Convert.ToBoolean(aValue);
        }

        public override void SetValue(object aValue)
        {
            SetBoolValue(Convert.ToBoolean(aValue));
        }
    }

    public class CStringDataContainer : CDataContainer
    {
	    public override string GetType(){return TypeString;}
	    /// <summary>
	    /// Parses the stored text, so non-numeric text throws.
	    /// </summary>
	    public override int GetLongValue(){return Convert.ToInt32(mValue);}
        public override void SetLongValue(int aValue) { mValue = aValue.ToString(); }
        public override void SetULongValue(uint aValue) { mValue = aValue.ToString(); }
	    public override double GetDoubleValue()
	    {
		    // When parsing with the current culture throws, commas are replaced by dots and
		    // parsing is tried once more; a second failure propagates.
		    try{return Convert.ToDouble(mValue);}
		    catch{return Convert.ToDouble(mValue.Replace(",", "."));}
	    }
         public override void SetDoubleValue(double aValue) { mValue = aValue.ToString(); }
	    public override bool GetBoolValue(){return Convert.ToBoolean(mValue);}
	    public override void SetBoolValue(bool aValue){mValue = aValue.ToString();}

	    public override string GetStringValue(){return mValue;}
	    public override void SetStringValue(string aValue){mValue = aValue;}

	    public override DateTime GetDateTimeValue() {return Convert.ToDateTime(mValue);}
        public override void SetDateTimeValue(DateTime aValue) { mValue = aValue.ToString(); }

	    /// <summary>
	    /// Starts empty, so the inherited Save writes only the terminator until a value is set.
	    /// </summary>
	    private string mValue = "";
    }

    public class CDateTimeDataContainer : CDataContainer
    {
        /// <summary>
        /// Tick count of the epoch from which Save and Restore measure milliseconds.
        /// </summary>
        static long TicksBefore19700101 = new DateTime(1970, 1, 1).Ticks;

        public override string GetType() { return TypeDate; }

        /// <summary>
        /// The division truncates, so 25000 ticks past the epoch become 2 milliseconds.
        /// </summary>
        public override void Save(CBuffer aBuf)
        {
            // Stored as milliseconds since 1970-01-01 UTC, which Restore reads back; a local or
            // unspecified time is converted first. Sub-millisecond precision is lost.
            aBuf.Add((mValue.ToUniversalTime().Ticks - TicksBefore19700101) / TimeSpan.TicksPerMillisecond);
        }

        public override void Restore(byte[] aBuf, ref int outPos)
        {
            long _MillisecondsFrom1970 = RestoreInt64(aBuf, ref outPos);
            // The value read back is UTC and is converted to local time.
            mValue = new DateTime(_MillisecondsFrom1970 * TimeSpan.TicksPerMillisecond + TicksBefore19700101).ToLocalTime();
        }

        /// <summary>
        /// Keeps only the low 32 bits of Ticks, and GetDoubleValue returns the same number;
        /// SetLongValue is not overridden, so integer input is ignored.
        /// </summary>
        public override int GetLongValue() { return (int)mValue.Ticks; }
        public override double GetDoubleValue() { return GetLongValue(); }
        public override string GetStringValue() { return mValue.ToString(); }
        public override void SetStringValue(string aValue) { mValue = Convert.ToDateTime(aValue); }
        public override DateTime GetDateTimeValue() { return mValue; }
        public override void SetDateTimeValue(DateTime aValue) { mValue = aValue; }

        /// <summary>
        /// Defaults to the time the container was created.
        /// </summary>
        private DateTime mValue = DateTime.Now;
    }

    public class CUIDDataContainer : CDataContainer
    {
        public override string GetType() { return TypeUID; }

        public override void Save(CBuffer aBuf)
        {
            // Sixteen bytes from Guid.ToByteArray, read back by RestoreGuid.
            aBuf.Add(mValue);
        }

        public override void Restore(byte[] aBuf, ref int outPos)
        {
            mValue = RestoreGuid(aBuf, ref outPos);
        }

        /// <summary>
        /// ToString gives the lowercase hyphenated form without braces, unlike
        /// Functions.ToCppString.
        /// </summary>
        public override string GetStringValue() { return mValue.ToString(); }
        /// <summary>
        /// new Guid(string) throws FormatException on text that is not a Guid.
        /// </summary>
        public override void SetStringValue(string aValue) { mValue = new Guid(aValue); }

        private Guid mValue;
    }
}
