// Stand-in for the system's configuration manager: a component written with braroria that serves
// the methods of braroria's configuration client (matrix/cfg/CManagerWrapper). Usage:
//   mono ConfigManager.exe "<component name>"
// It holds a tree of branches and items (value and description) under the root branch each request
// names, starting empty, and stops at the end of its input or on Ctrl+C.
using System;
using System.Text.RegularExpressions;

using braroria;
using braroria.pl;
using braroria.matrix;
using braroria.matrix.cfg;

namespace ConfigManager
{
	class Program
	{
		static CPropertyList mTree;

		static void Main(string[] aArgs)
		{
			CMatrixSubsystem.Start(aArgs[0], "1.0");
			mTree = new CBranch("Tree");
			Console.CancelKeyPress += (s, e) => { CMatrixSubsystem.Stop(); Environment.Exit(0); };
			CMatrixSubsystem.RegisterMethod(CManagerWrapper.METHOD_Browse, Browse);
			CMatrixSubsystem.RegisterMethod(CManagerWrapper.METHOD_GetItem, GetItem);
			CMatrixSubsystem.RegisterMethod(CManagerWrapper.METHOD_RemoveItem, (i, o, e) => Remove(i, e, "string"));
			CMatrixSubsystem.RegisterMethod(CManagerWrapper.METHOD_RemoveBranch, (i, o, e) => Remove(i, e, "branch"));
			CMatrixSubsystem.RegisterMethod(CManagerWrapper.METHOD_CreateBranch, CreateBranch);
			CMatrixSubsystem.RegisterMethod(CManagerWrapper.METHOD_GetDescriptor, GetDescriptor);
			CMatrixSubsystem.RegisterMethod(CManagerWrapper.METHOD_CheckNames, CheckNames);
			CMatrixSubsystem.SetComponentState(TComponentState.STATE_INITIALIZED);
			while (Console.ReadLine() != null)
			{
			}
			CMatrixSubsystem.Stop();
		}

		/// <summary>The node at the request's path under its root; with aCreate, branches on the way are made.</summary>
		static CPropertyList Find(CPropertyList aIn, bool aCreate, out string outLast)
		{
			CPropertyList lNode = mTree.AddBranch(aIn.FindPropertyV(CManagerWrapper.PARAM_Root).DC.GetStringValue());
			string[] lParts = aIn.FindPropertyV(CManagerWrapper.PARAM_Name).DC.GetStringValue().Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			outLast = lParts.Length == 0 ? "" : lParts[lParts.Length - 1];
			for (int i = 0; lNode != null && i < lParts.Length - 1; i++)
				lNode = aCreate ? lNode.AddBranch(lParts[i]) : lNode.FindProperty(lParts[i]);
			return lNode;
		}

		/// <summary>The node the request names, or null; outParent is the branch that holds it.</summary>
		static CPropertyList Node(CPropertyList aIn, out CPropertyList outParent, out string outLast)
		{
			outParent = Find(aIn, false, out outLast);
			return outParent == null ? null : outParent.FindProperty(outLast);
		}

		static bool Browse(CPropertyList aIn, CPropertyList aOut, CError aError)
		{
			string lLast;
			lock (mTree)
			{
				CPropertyList lParent = Find(aIn, false, out lLast);
				CPropertyList lBranch = lLast.Length == 0 ? lParent : (lParent == null ? null : lParent.FindProperty(lLast));
				if (lBranch == null || lBranch.GetType() != "branch")
					return aError.Error("Branch " + aIn.FindPropertyV(CManagerWrapper.PARAM_Name).DC.GetStringValue() + " not found") == 0;
				System.Collections.IDictionaryEnumerator e = lBranch.GetEnum();
				while (e.MoveNext())
				{
					CPropertyList lEntry = (CPropertyList)e.Value;
					if (lEntry.GetType() == "branch")
						aOut.AddBranch((string)e.Key);
					else
						aOut.AddPropertyValue((string)e.Key, lEntry.DC.GetStringValue());
				}
			}
			return true;
		}

		static bool GetItem(CPropertyList aIn, CPropertyList aOut, CError aError)
		{
			string lLast;
			lock (mTree)
			{
				CPropertyList lItem = Find(aIn, true, out lLast).FindProperty(lLast);
				if (lItem == null)
				{
					lItem = Find(aIn, true, out lLast).AddPropertyValue(lLast, aIn.FindPropertyV(CManagerWrapper.PARAM_Value).DC.GetStringValue());
					lItem.AddPropertyValue(CManagerWrapper.PARAM_Desc, aIn.FindPropertyV(CManagerWrapper.PARAM_Desc).DC.GetStringValue());
				}
				else if (aIn.FindPropertyV(CManagerWrapper.PARAM_IsSet).DC.GetBoolValue())
					lItem.DC.SetStringValue(aIn.FindPropertyV(CManagerWrapper.PARAM_Value).DC.GetStringValue());
				aOut.AddPropertyValue(CManagerWrapper.PARAM_Value, lItem.DC.GetStringValue());
			}
			return true;
		}

		static bool Remove(CPropertyList aIn, CError aError, string aType)
		{
			string lLast;
			lock (mTree)
			{
				CPropertyList lParent;
				CPropertyList lNode = Node(aIn, out lParent, out lLast);
				if (lNode == null || lNode.GetType() != aType)
					return aError.Error(aIn.FindPropertyV(CManagerWrapper.PARAM_Name).DC.GetStringValue() + " not found") == 0;
				lParent.DeleteProperty(lLast);
			}
			return true;
		}

		static bool CreateBranch(CPropertyList aIn, CPropertyList aOut, CError aError)
		{
			string lLast;
			lock (mTree)
				Find(aIn, true, out lLast).AddBranch(lLast);
			return true;
		}

		static bool GetDescriptor(CPropertyList aIn, CPropertyList aOut, CError aError)
		{
			string lLast;
			lock (mTree)
			{
				CPropertyList lParent;
				CPropertyList lItem = Node(aIn, out lParent, out lLast);
				if (lItem == null || lItem.GetType() == "branch")
					return aError.Error("Item " + aIn.FindPropertyV(CManagerWrapper.PARAM_Name).DC.GetStringValue() + " not found") == 0;
				aOut.AddPropertyValue(CManagerWrapper.PARAM_Desc, lItem.FindPropertyV(CManagerWrapper.PARAM_Desc).DC.GetStringValue());
			}
			return true;
		}

		static bool CheckNames(CPropertyList aIn, CPropertyList aOut, CError aError)
		{
			System.Collections.IDictionaryEnumerator e = aIn.GetEnum();
			while (e.MoveNext())
			{
				string lName = ((CPropertyList)e.Value).DC.GetStringValue();
				foreach (string lPart in lName.Split('/'))
					if (!Regex.IsMatch(lPart, @"^[A-Za-z0-9_.\-]+$"))
					{
						aOut.AddPropertyValue((string)e.Key, "Invalid name part '" + lPart + "' in " + lName);
						break;
					}
			}
			return true;
		}
	}
}
