using System;
using System.Collections;

namespace braroria.pl
{
  /// <summary>
  /// Node of a named property tree: each node owns one typed data container and a sorted map of
  /// child nodes keyed by name.
  /// </summary>
  public class CPropertyList
  {
    public CPropertyList(string aType, string aName)
    {
      DC = CDataContainer.CreateDataContainer(aType);
      Name = CheckNameEmpty(aName);
    }

    /// <summary>
    /// The copy shares the container and the child map with the source, so edits through either
    /// object show up in both.
    /// </summary>
    public CPropertyList(CPropertyList aPl)
    {
      DC = aPl.DC;
      Name = aPl.Name;
      mList = aPl.mList;
    }

    public string GetType()
    {
      return DC.GetType();
    }

    /// <summary>
    /// An empty name is replaced by a generated one, so a child can always be stored under a key
    /// that is not already taken.
    /// </summary>
    string CheckNameEmpty(string aName)
    {
      if (aName.Length == 0)
        return GetUniqueName();
      return aName;
    }

    /// <summary>
    /// The counter belongs to this node and is never reset; the loop skips any generated name a
    /// caller already used, e.g. "_p0000000001" when counter 1 is taken.
    /// </summary>
    public string GetUniqueName()
    {
      string sName;
      do
      {
        sName = "_p" + (++mNameCounter).ToString().PadLeft(10, '0');
      } while (FindProperty(sName) != null);

      return sName;
    }

    /// <summary>
    /// Returns the existing child when name and type both match, so adding the same field twice is
    /// harmless.
    /// </summary>
    public CPropertyList AddProperty(string aType, string aName)
    {
      aName = CheckNameEmpty(aName);
      CPropertyList pl = FindProperty(aName);
      // Если свойство уже определено с нужным именем, и с нужным типом,
      if (pl != null && pl.DC.GetType() == aType)
        return pl;

      pl = new CPropertyList(aType, aName);
      // A name already present with another type makes SortedList.Add throw, because the key is
      // duplicated.
      mList.Add(aName, pl);

      return pl;
    }

    public CPropertyList AddProperty(string aType,
                                     string aName,
                                     Object aValue)
    {
      CPropertyList pl = AddProperty(aType, aName);
      pl.DC.SetValue(aValue);

      return pl;
    }

    /// <summary>
    /// Replaces any child under that name; the given node is stored by reference, not copied.
    /// </summary>
    public CPropertyList AddProperty(string aName, CPropertyList aPl)
    {
      DeleteProperty(aName);
      mList.Add(aName, aPl);
      return aPl;
    }

    public CPropertyList AddProperty(CPropertyList aPl)
    {
      return AddProperty(aPl.Name, aPl);
    }

    public CPropertyList AddPropertyValue(string aName, int aValue)
    {
      return AddProperty("long", aName, aValue);
    }

    public CPropertyList AddPropertyValue(string aName, double aValue)
    {
      return AddProperty("double", aName, aValue);
    }

    public CPropertyList AddPropertyValue(string aName, bool aValue)
    {
      return AddProperty("bool", aName, aValue);
    }

    public CPropertyList AddPropertyValue(string aName, string aValue)
    {
      return AddProperty("string", aName, aValue);
    }

    public CPropertyList AddPropertyValue(string aName, DateTime aValue)
    {
      return AddProperty("date", aName, aValue);
    }

    public CPropertyList AddBranch(string aName)
    {
      return AddProperty("branch", aName);
    }

    public CPropertyList AddBranch()
    {
      return AddBranch("");
    }

    public CPropertyList FindProperty(string aName)
    {
      CPropertyList pl = null;

      if (mList.Contains(aName))
        pl = mList[aName] as CPropertyList;

      return pl;
    }

    /// <summary>
    /// Never returns null: a missing child yields a detached "void" node that is not added to this
    /// tree, so writes to it are lost.
    /// </summary>
    public CPropertyList FindPropertyV(string aName)
    {
      CPropertyList pl = FindProperty(aName);

      if (pl != null)
        return pl;

      return new CPropertyList("void", aName);
    }

    public CPropertyList GetProperty(string aName)
    {
      CPropertyList pl = FindProperty(aName);

      if (pl == null)
        throw new Exception(
            string.Format("Property '{0}' has been not found", aName));

      return pl;
    }

    public void DeleteProperty(string aName)
    {
      mList.Remove(aName);
    }

    public IDictionaryEnumerator GetEnum()
    {
      return mList.GetEnumerator();
    }

    public int Count()
    {
      return mList.Count;
    }

    /// <summary>
    /// Index order is the sorted name order of the SortedList, not insertion order; a negative
    /// position is not checked here.
    /// </summary>
    public CPropertyList GetPos(int aPos)
    {
      if (aPos >= Count())
        return null;

      CPropertyList pl = mList.GetByIndex(aPos) as CPropertyList;
      return pl;
    }

    public CPropertyList GetPosV(int aPos)
    {
      CPropertyList pl = GetPos(aPos);

      if (pl != null)
        return pl;

      return new CPropertyList("void", "");
    }

    /// <summary>
    /// A value that is not a parseable GUID, or a missing value, yields Guid.Empty instead of an
    /// exception.
    /// </summary>
    public Guid GetGuidValue()
    {
      try
      {
        return new Guid(DC.GetStringValue());
      }
      catch
      {
        return Guid.Empty;
      }
    }

    public Guid GetGuidValue(string aPropName)
    {
      return FindPropertyV(aPropName).GetGuidValue();
    }

    /// <summary>
    /// Layout per node: name, type, container data, child count, then for each child its key
    /// followed by the child's own record. Restore reads the same order, so both must change
    /// together.
    /// </summary>
    public static void Save(CPropertyList aPl, CBuffer aBuf)
    {
      aBuf.Add(aPl.Name);
      aBuf.Add(aPl.DC.GetType());
      aPl.DC.Save(aBuf);

      aBuf.Add(aPl.mList.Count);
      IDictionaryEnumerator e = aPl.mList.GetEnumerator();
      while (e.MoveNext())
      {
        // The key is written apart from the child's own name, and Restore files the child under
        // this key.
        aBuf.Add((string)e.Key);
        Save((CPropertyList)e.Value, aBuf);
      }
    }

    /// <summary>
    /// Reads one node record starting at outPos and leaves outPos just past the record and all its
    /// children.
    /// </summary>
    public static CPropertyList Restore(byte[] aBuf, ref int outPos)
    {
      string sName = CSerialObject.RestoreString(aBuf, ref outPos);
      CPropertyList pl = new CPropertyList(
                CSerialObject.RestoreString(aBuf, ref outPos), sName);
      pl.DC.Restore(aBuf, ref outPos);
      int nCount = CSerialObject.RestoreInt(aBuf, ref outPos);
      if (nCount > 0)
      {
        for (int i = 0; i < nCount; i++)
        {
          sName = CSerialObject.RestoreString(aBuf, ref outPos);
          // Uses the replacing overload, so a repeated key in the buffer keeps the last child
          // read.
          pl.AddProperty(sName, Restore(aBuf, ref outPos));
        }
      }

      return pl;
    }
    
    private int mNameCounter;
    private SortedList mList = new SortedList();
    public CDataContainer DC;
    public string Name = "";
  };

  /// <summary>
  /// Convenience node whose container type is "branch"; an empty name gets a generated one.
  /// </summary>
  public class CBranch : CPropertyList
  {
    public CBranch(string aName)
      : base("branch", aName)
    {
    }

    public CBranch()
      : base("branch", "")
    {
    }
  };
}
