/*
 * Messages carry a Type and a Category, whose joined form keys handler lookup, plus a byte buffer
 * that holds their serialized form. Serialize clears the buffer and writes the object through
 * Save. Deserialize reads it back from position zero through Restore, so subclasses that override
 * both must write and read in the same order. CStdMessage writes a property-list Root after the
 * base fields, and the event classes only fix the category or the type. A received raw CMessage
 * becomes a typed one by wrapping it and calling Deserialize.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using braroria.pl;

namespace braroria.matrix
{
  public class CMessage : CSerialObject
  {
    public CMessage()
    {
    }

    public CMessage(CMessage aMsg)
    {
      // Only the buffer is taken over here; Type and Category are not copied from aMsg.
      mBuffer = aMsg.mBuffer;
    }

    public CMessage(byte[] aBuf, string aType, string aCategory)
    {
      mBuffer.Buffer = aBuf;
      Init(aType, aCategory);
    }

    public CMessage(string aType, string aCategory)
    {
      Init(aType, aCategory);
    }

    private void Init(string aType, string aCategory)
    {
      Type = aType;
      Category = aCategory;
    }

    public string GetFullType()
    {
      // For example, Type "Ping" with the standard category gives "Ping._cat_std"; the message
      // processor keys its handler tables on this string.
      return Type + "." + Category;
    }

    public void Serialize()
    {
      // Clearing first leaves exactly one serialized copy in the buffer instead of appending to an
      // earlier one.
      mBuffer.Clear();
      Save(mBuffer);
    }

    public void Deserialize()
    {
      int nPos = 0;
      Restore(mBuffer.Buffer, ref nPos);
    }

    public CBuffer Buffer
    {
      get
      {
        return mBuffer;
      }
    }

    CBuffer mBuffer = new CBuffer();
    public string Type = "";
    public string Category = "";
  };

  public class CStdMessage : CMessage
  {
    public CStdMessage(string aType, string aCategory)
      : base(aType, aCategory)
    {
    }

    public CStdMessage(string aType)
      : base(aType, "_cat_std")
    {
    }

    public CStdMessage(CMessage aMsg)
      : base(aMsg)
    {
    }

    public static CStdMessage Deserialize(CMessage aMsg)
    {
      CStdMessage msg = new CStdMessage(aMsg);
      msg.Deserialize();
      return msg;
    }

    public override void Save(CBuffer aBuf)
    {
      // Base fields go first and Root last; Restore reads them back in this same order.
      base.Save(aBuf);
      CPropertyList.Save(Root, aBuf);
    }

    public override void Restore(byte[] aBuf, ref int outPos)
    {
      base.Restore(aBuf, ref outPos);
      Root = CPropertyList.Restore(aBuf, ref outPos);
    }

    public CPropertyList Root = new CPropertyList("void", "Root");
  }

  public class CEventMessage : CStdMessage
  {
    public CEventMessage(string aEventType)
      : base(aEventType, "_cat_C#_message_event")
    {
    }

    public CEventMessage(CMessage aMsg)
      : base(aMsg)
    {
    }
  }

  public class CEventMethodCall : CEventMessage
  {
    public CEventMethodCall(string aMethodName)
      : base(aMethodName)
    {
    }

    public CEventMethodCall(CMessage aMsg)
      : base(aMsg)
    {
    }
  }

  public class CEventMethodCallResult : CEventMessage
  {
    public CEventMethodCallResult()
      : base(SysEvent.EventMethodCallResult)
    {
    }

    public CEventMethodCallResult(CMessage aMsg)
      : base(aMsg)
    {
    }
  }

  public class CMethodCallResultHandler
  {
    public CMethodCallResultHandler()
    {
    }

    public RefreshResponseHandler RefreshResponseHandler;
    public CPropertyList outParameters = new CBranch();
    public CError outError = new CError();
    public ManualResetEvent ProcessedEvent = new ManualResetEvent(false);
  };
}
