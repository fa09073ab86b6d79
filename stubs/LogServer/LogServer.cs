// Stand-in for the system's log server: a component written with braroria that serves the methods
// of braroria's log client (matrix/log/CClient). Usage:
//   mono LogServer.exe "<component name>" [records file]
// Records come from the file and from every line written to standard input, one a line:
//   Severity|Component|Host|MessageID|Text      (Severity: Info, Success, Warning or Error;
//   MessageID: a number; a line whose ID is not one is skipped)
// It stops at the end of its input or on Ctrl+C.
using System;
using System.Collections.Generic;
using System.IO;

using braroria;
using braroria.pl;
using braroria.matrix;
using braroria.matrix.log;

namespace LogServer
{
	class CSession
	{
		public string[] IDs, Severities, Components, Hosts;
		public List<CPropertyList> Records = new List<CPropertyList>();

		static bool Passes(string[] aFilter, string aValue)
		{
			return aFilter.Length == 0 || Array.IndexOf(aFilter, aValue) >= 0;
		}

		public bool Passes(CPropertyList aRecord)
		{
			return Passes(IDs, aRecord.FindPropertyV(CClient.LOGFLD_MessageID).DC.GetStringValue()) &&
						 Passes(Severities, aRecord.FindPropertyV(CClient.LOGFLD_MessageSeverity).DC.GetStringValue()) &&
						 Passes(Components, aRecord.FindPropertyV(CClient.LOGFLD_MessageComponent).DC.GetStringValue()) &&
						 Passes(Hosts, aRecord.FindPropertyV(CClient.LOGFLD_MessageHost).DC.GetStringValue());
		}
	}

	class Program
	{
		static List<CPropertyList> mRecords = new List<CPropertyList>();
		static Dictionary<string, CSession> mSessions = new Dictionary<string, CSession>();
		static CSequence mHandles = new CSequence(1, 1);

		static void Main(string[] aArgs)
		{
			CMatrixSubsystem.Start(aArgs[0], "1.0");
			CMatrixSubsystem.WaitForComponent(aArgs[0], TComponentState.STATE_STARTED, 5000);
			Console.CancelKeyPress += (s, e) => { CMatrixSubsystem.Stop(); Environment.Exit(0); };
			CMatrixSubsystem.RegisterMethod(CClient.METHOD_LOG_OpenSession, OpenSession);
			CMatrixSubsystem.RegisterMethod(CClient.METHOD_LOG_Fetch, Fetch);
			CMatrixSubsystem.RegisterMethod(CClient.METHOD_LOG_CloseSession, CloseSession);
			if (aArgs.Length > 1)
				foreach (string lLine in File.ReadAllLines(aArgs[1]))
					Log(lLine);
			CMatrixSubsystem.SetComponentState(TComponentState.STATE_INITIALIZED);

			string lInput;
			while ((lInput = Console.ReadLine()) != null)
				Log(lInput);
			CMatrixSubsystem.Stop();
		}

		static string[] List(CPropertyList aIn, string aName)
		{
			List<string> lItems = new List<string>();
			foreach (string s in aIn.FindPropertyV(aName).DC.GetStringValue().Split(','))
				if (s.Trim().Length > 0)
					lItems.Add(s.Trim());
			return lItems.ToArray();
		}

		static bool OpenSession(CPropertyList aIn, CPropertyList aOut, CError aError)
		{
			CSession lSession = new CSession { IDs = List(aIn, CClient.PARAM_LOG_FilterIDs),
				Severities = List(aIn, CClient.PARAM_LOG_FilterSeverities),
				Components = List(aIn, CClient.PARAM_LOG_FilterComponents), Hosts = List(aIn, CClient.PARAM_LOG_FilterHosts) };
			lock (mRecords)
			{
				lSession.Records = mRecords.FindAll(lSession.Passes);
				string lHandle = "LogSession" + mHandles.Next;
				mSessions[lHandle] = lSession;
				aOut.AddPropertyValue(CClient.PARAM_LOG_Handle, lHandle);
				aOut.AddPropertyValue(CClient.PARAM_LOG_Count, lSession.Records.Count);
			}
			return true;
		}

		static bool Fetch(CPropertyList aIn, CPropertyList aOut, CError aError)
		{
			string lHandle = aIn.FindPropertyV(CClient.PARAM_LOG_Handle).DC.GetStringValue();
			CSession lSession;
			lock (mRecords)
			{
				if (!mSessions.TryGetValue(lHandle, out lSession))
				{
					aError.Error("Unknown log session '" + lHandle + "'");
					return false;
				}
				CPropertyList lRecords = aOut.AddBranch(CClient.LOGRECORDS_NAME);
				int lFirst = aIn.FindPropertyV(CClient.PARAM_LOG_FirstRecord).DC.GetLongValue();
				int lCount = aIn.FindPropertyV(CClient.PARAM_LOG_Count).DC.GetLongValue();
				for (int i = Math.Max(lFirst, 0); i < lFirst + lCount && i < lSession.Records.Count; i++)
					lRecords.AddProperty(lRecords.GetUniqueName(), lSession.Records[i]);
			}
			return true;
		}

		static bool CloseSession(CPropertyList aIn, CPropertyList aOut, CError aError)
		{
			lock (mRecords)
				mSessions.Remove(aIn.FindPropertyV(CClient.PARAM_LOG_Handle).DC.GetStringValue());
			return true;
		}

		/// <summary>Adds one record and notifies every open session whose filters it passes.</summary>
		static void Log(string aLine)
		{
			string[] lFields = aLine.Split(new char[] { '|' }, 5);
			int lID;
			if (lFields.Length < 5)
				return;
			if (!int.TryParse(lFields[3], out lID))
			{
				Console.Error.WriteLine("Skipped, the message ID is not a number: " + aLine);
				return;
			}
			CPlComponentDesc lComponent = CMatrixSubsystem.GetSystemInfo().FindComponent(lFields[1]);
			CPropertyList lRecord = new CBranch();
			lRecord.AddPropertyValue(CClient.LOGFLD_MessageID, lID);
			lRecord.AddPropertyValue(CClient.LOGFLD_MessageSeverity, Array.IndexOf(CClient.SeverityNames, lFields[0].Trim()));
			lRecord.AddPropertyValue(CClient.LOGFLD_MessageComponent, lFields[1]);
			lRecord.AddPropertyValue(CClient.LOGFLD_MessageComponentSession,
															 lComponent == null ? "" : lComponent.FindPropertyV(CPlComponentDesc.FldSessionID).DC.GetStringValue());
			lRecord.AddPropertyValue(CClient.LOGFLD_MessageHost, lFields[2]);
			lRecord.AddPropertyValue(CClient.LOGFLD_MessageTime, DateTime.UtcNow);
			lRecord.AddPropertyValue(CClient.LOGFLD_MessageText, lFields[4]);
			lock (mRecords)
			{
				mRecords.Add(lRecord);
				foreach (KeyValuePair<string, CSession> s in mSessions)
					if (s.Value.Passes(lRecord))
					{
						s.Value.Records.Add(lRecord);
						CStdMessage lNotification = new CStdMessage(s.Key, CClient.CAT_LOG);
						lNotification.Root.AddPropertyValue(CClient.LOG_NOTIFICATION_FLD_COUNT, s.Value.Records.Count);
						lNotification.Root.AddBranch(CClient.LOGRECORDS_NAME).AddProperty(lRecord);
						CMatrixSubsystem.Send(lNotification);
					}
			}
		}
	}
}
