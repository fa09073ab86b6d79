// Stand-in for the system's message server. Every process's CSMatrix library (the stand-in in
// stubs/CSMatrix) connects to it over loopback TCP; it keeps the registered components, routes
// messages to their subscribers and requests to the components that serve them, and announces
// every change of the system. Address: MATRIX_SERVER (host:port, default localhost:47800).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using braroria;
using braroria.pl;
using braroria.matrix;

namespace MatrixServer
{
	class CConnection
	{
		public Socket Socket;
		public string Name = "", Version = "", HostName = "", SessionID = "", AppPath = "";
		public int RunType, State, Port;
		public DateTime StartTime;
		public List<string[]> Subscriptions = new List<string[]>();
		public List<string> Methods = new List<string>();
	}

	class CRequest
	{
		public CConnection Caller, Target;
		public int CallerID;
		public DateTime Deadline;
	}

	class Program
	{
		enum Kind { HELLO = 1, SUB, METHOD, SEND, REQUEST, RESULT, STATE, REFRESH, DELIVER }

		const string EVENT_CAT = "_cat_C#_message_event";
		static object mLock = new object();
		static List<CConnection> mComponents = new List<CConnection>();
		static Dictionary<int, CRequest> mRequests = new Dictionary<int, CRequest>();
		static CSequence mRequestIDs = new CSequence(1, 1);
		static string mHostName = Dns.GetHostName();
		static int mPort;

		static void Main()
		{
			CMatrixSubsystem.RegisterDataTypes();
			string lSetting = Environment.GetEnvironmentVariable("MATRIX_SERVER") ?? "localhost:47800";
			int lColon = lSetting.LastIndexOf(':');
			mPort = Convert.ToInt32(lSetting.Substring(lColon + 1));
			TcpListener lListener = new TcpListener(Dns.GetHostAddresses(lSetting.Substring(0, lColon))[0], mPort);
			lListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			lListener.Start();
			Console.WriteLine("Matrix server stand-in listening on " + lSetting);
			new Thread(CheckTimeouts) { IsBackground = true }.Start();
			while (true)
			{
				CConnection lConn = new CConnection { Socket = lListener.AcceptSocket() };
				new Thread(() => Serve(lConn)) { IsBackground = true }.Start();
			}
		}

		static void Serve(CConnection aConn)
		{
			try
			{
				while (true)
				{
					byte[] lLength = Read(aConn.Socket, 4);
					byte[] lFrame = Read(aConn.Socket, BitConverter.ToInt32(lLength, 0));
					int lPos = 16;
					string[] lStrings = new string[BitConverter.ToInt32(lFrame, 12)];
					for (int i = 0; i < lStrings.Length; i++)
						lStrings[i] = CSerialObject.RestoreString(lFrame, ref lPos);
					byte[] lBody = new byte[lFrame.Length - lPos];
					Array.Copy(lFrame, lPos, lBody, 0, lBody.Length);
					lock (mLock)
						Handle(aConn, (Kind)BitConverter.ToInt32(lFrame, 0), BitConverter.ToInt32(lFrame, 4),
									 BitConverter.ToInt32(lFrame, 8), lStrings, lBody);
				}
			}
			catch (Exception)
			{
			}
			aConn.Socket.Close();
			lock (mLock)
				Unregister(aConn);
		}

		static byte[] Read(Socket aSocket, int aLength)
		{
			byte[] lBuf = new byte[aLength];
			for (int lGot = 0; lGot < aLength; )
			{
				int n = aSocket.Receive(lBuf, lGot, aLength - lGot, SocketFlags.None);
				if (n <= 0)
					throw new IOException("connection closed");
				lGot += n;
			}
			return lBuf;
		}

		static void Handle(CConnection aConn, Kind aKind, int aN1, int aN2, string[] aStr, byte[] aBody)
		{
			switch (aKind)
			{
			case Kind.HELLO:
				aConn.Name = aStr[0];
				aConn.Version = aStr[1];
				aConn.HostName = aStr[2];
				aConn.SessionID = aStr[3];
				aConn.AppPath = aStr[4];
				aConn.StartTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToInt64(aStr[5]));
				aConn.RunType = aN1;
				aConn.Port = ((IPEndPoint)aConn.Socket.RemoteEndPoint).Port;
				bool lFirst = !mComponents.Exists(c => c.HostName == aConn.HostName);
				mComponents.Add(aConn);
				if (lFirst)
					Broadcast(ComponentEvent(new CEventFirstComponentRegistered(), aConn));
				aConn.State = aN2;
				Broadcast(SysInfo());
				break;
			case Kind.SUB:
				int lIndex = aConn.Subscriptions.FindIndex(s => s[0] == aStr[0] && s[1] == aStr[1]);
				if (aN2 == 0 && lIndex >= 0)
					aConn.Subscriptions.RemoveAt(lIndex);
				else if (aN2 != 0 && lIndex < 0)
				{
					aConn.Subscriptions.Add(aStr);
					// A new subscriber of the system info gets the current one at once.
					if (aStr[0] == SysEvent.EventSysInfoChanged && aStr[1] == EVENT_CAT)
						Deliver(aConn, SysInfo(), null);
				}
				break;
			case Kind.METHOD:
				if (!aConn.Methods.Contains(aStr[0]))
					aConn.Methods.Add(aStr[0]);
				break;
			case Kind.SEND:
				CMessage lMsg = new CMessage(aBody, aStr[0], aStr[1]);
				if (lMsg.Type == SysEvent.EventRefreshResponse && lMsg.Category == EVENT_CAT)
				{
					// progress of a request goes to that request's caller alone, under its own id
					CStdMessage lProgress = CStdMessage.Deserialize(lMsg);
					lProgress.Type = lMsg.Type;
					lProgress.Category = lMsg.Category;
					CRequest lRequest;
					if (mRequests.TryGetValue(lProgress.Root.FindPropertyV("RequestID").DC.GetLongValue(), out lRequest))
					{
						lProgress.Root.AddPropertyValue("RequestID", lRequest.CallerID);
						Deliver(lRequest.Caller, lProgress, aConn);
					}
				}
				else
					foreach (CConnection c in mComponents)
						if (c.Subscriptions.Exists(s => s[0] == lMsg.Type && s[1] == lMsg.Category))
							Send(c, lMsg.Type, lMsg.Category, aBody, aConn);
				break;
			case Kind.REQUEST:
				Request(aConn, aN1, (uint)aN2, aStr[0], aStr[2], aBody);
				break;
			case Kind.RESULT:
				int lPos = 0;
				CPropertyList lResult = CPropertyList.Restore(aBody, ref lPos);
				int lID = lResult.FindPropertyV(CMatrixSubsystem.PARAM_ID).DC.GetLongValue();
				CRequest lReq;
				if (mRequests.TryGetValue(lID, out lReq))
				{
					mRequests.Remove(lID);
					CEventMethodCallResult lReply = new CEventMethodCallResult();
					lReply.Root = lResult;
					lResult.AddPropertyValue(CMatrixSubsystem.PARAM_ID, lReq.CallerID);
					Deliver(lReq.Caller, lReply, aConn);
				}
				break;
			case Kind.STATE:
				SetState(aConn, aN1);
				break;
			case Kind.REFRESH:
				Deliver(aConn, SysInfo(), null);
				break;
			}
		}

		static void Request(CConnection aCaller, int aCallerID, uint aTimeOutMs, string aComponent, string aMethod, byte[] aIn)
		{
			CConnection lTarget = mComponents.Find(c => aComponent.Length == 0 ? c.Methods.Contains(aMethod) : c.Name == aComponent);
			if (lTarget == null)
			{
				Fail(aCaller, aCallerID, aComponent.Length == 0 ? "No component serves the method " + aMethod
																											 : "Component " + aComponent + " is not registered");
				return;
			}
			if (!lTarget.Methods.Contains(aMethod))
			{
				Fail(aCaller, aCallerID, "Method " + aMethod + " is not registered by component " + lTarget.Name);
				return;
			}

			int lID = mRequestIDs.Next;
			mRequests[lID] = new CRequest { Caller = aCaller, Target = lTarget, CallerID = aCallerID,
				Deadline = aTimeOutMs == 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(aTimeOutMs) };
			int lPos = 0;
			CEventMethodCall lCall = new CEventMethodCall(aMethod);
			lCall.Root.AddPropertyValue(CMatrixSubsystem.PARAM_ID, lID);
			lCall.Root.AddProperty(CMatrixSubsystem.PARAM_InParameters, CPropertyList.Restore(aIn, ref lPos));
			Deliver(lTarget, lCall, aCaller);
		}

		static void Fail(CConnection aCaller, int aCallerID, string aError)
		{
			CEventMethodCallResult lReply = new CEventMethodCallResult();
			lReply.Root.AddPropertyValue(CMatrixSubsystem.PARAM_ID, aCallerID);
			lReply.Root.AddPropertyValue(CMatrixSubsystem.PARAM_ErrorCode, 1);
			lReply.Root.AddPropertyValue(CMatrixSubsystem.PARAM_ErrorMessage, aError);
			lReply.Root.AddBranch(CMatrixSubsystem.PARAM_OutParameters);
			Deliver(aCaller, lReply, null);
		}

		static void CheckTimeouts()
		{
			while (true)
			{
				Thread.Sleep(100);
				lock (mLock)
					foreach (KeyValuePair<int, CRequest> r in new List<KeyValuePair<int, CRequest>>(mRequests))
						if (r.Value.Deadline < DateTime.Now)
						{
							mRequests.Remove(r.Key);
							Fail(r.Value.Caller, r.Value.CallerID, "Timeout: no reply from " + r.Value.Target.Name);
						}
			}
		}

		static void Unregister(CConnection aConn)
		{
			foreach (KeyValuePair<int, CRequest> r in new List<KeyValuePair<int, CRequest>>(mRequests))
				if (r.Value.Caller == aConn || r.Value.Target == aConn)
				{
					mRequests.Remove(r.Key);
					if (r.Value.Caller != aConn)
						Fail(r.Value.Caller, r.Value.CallerID, "Component " + aConn.Name + " has disconnected");
				}
			if (!mComponents.Remove(aConn))
				return;
			SetState(aConn, (int)TComponentState.STATE_STOPPED);
			Broadcast(ComponentEvent(new CEventComponentUnregistered(), aConn));
			if (!mComponents.Exists(c => c.HostName == aConn.HostName))
				Broadcast(ComponentEvent(new CEventLastComponentUnregistered(), aConn));
		}

		static void SetState(CConnection aConn, int aState)
		{
			CEventComponentComponentStateChanged lEvent = new CEventComponentComponentStateChanged();
			lEvent.Root.AddPropertyValue("OldState", aConn.State);
			aConn.State = aState;
			lEvent.Root.AddPropertyValue("NewState", aState);
			Broadcast(ComponentEvent(lEvent, aConn));
			Broadcast(SysInfo());
		}

		static CEventComponent ComponentEvent(CEventComponent aEvent, CConnection aConn)
		{
			aEvent.Root.AddProperty("Desc", Describe(aConn, "Desc"));
			return aEvent;
		}

		static CPlComponentDesc Describe(CConnection c, string aName)
		{
			CPlComponentDesc lDesc = new CPlComponentDesc(aName);
			lDesc.FindProperty(CPlComponentDesc.FldSessionID).DC.SetStringValue(c.SessionID);
			lDesc.FindProperty(CPlComponentDesc.FldType).DC.SetStringValue("Component");
			lDesc.FindProperty(CPlComponentDesc.FldName).DC.SetStringValue(c.Name);
			lDesc.FindProperty(CPlComponentDesc.FldRank).DC.SetLongValue(mComponents.IndexOf(c));
			lDesc.FindProperty(CPlComponentDesc.FldRunType).DC.SetLongValue(c.RunType);
			lDesc.FindProperty(CPlComponentDesc.FldStartTime).DC.SetDateTimeValue(c.StartTime);
			lDesc.FindProperty(CPlComponentDesc.FldPort).DC.SetLongValue(c.Port);
			lDesc.FindProperty(CPlComponentDesc.FldHostName).DC.SetStringValue(c.HostName);
			lDesc.AddPropertyValue(CPlComponentDesc.FldState, c.State);
			lDesc.Parameters.AddPropertyValue(CPlComponentDesc.SYS_DESC_PARAM_SubType, "C#");
			lDesc.Parameters.AddPropertyValue(CPlComponentDesc.SYS_VER_PARAM_ProductVersion, c.Version);
			lDesc.Parameters.AddPropertyValue(CPlComponentDesc.SYS_DESC_PARAM_ConnectedTo, mHostName + "/" + mPort);
			lDesc.Parameters.AddPropertyValue(CPlComponentDesc.SYS_DESC_PARAM_AppPath, c.AppPath);
			return lDesc;
		}

		static CEventSysInfo SysInfo()
		{
			CEventSysInfo lEvent = new CEventSysInfo();
			CPlSystemInfo lInfo = lEvent.SysInfo;
			foreach (CConnection c in mComponents)
			{
				lInfo.Components.AddProperty(Describe(c, c.SessionID));
				foreach (string[] s in c.Subscriptions)
				{
					CPlSubscriptionDesc lSub = new CPlSubscriptionDesc(lInfo.Messages.GetUniqueName());
					lSub.SubscriptionKey.FindProperty(CPlSubscriptionKey.FldApplication).DC.SetStringValue(c.Name);
					lSub.SubscriptionKey.FindProperty(CPlSubscriptionKey.FldMessageType).DC.SetStringValue(s[0]);
					lSub.SubscriptionKey.FindProperty(CPlSubscriptionKey.FldMessageCategory).DC.SetStringValue(s[1]);
					lSub.FindProperty(CPlSubscriptionDesc.FldHostName).DC.SetStringValue(c.HostName);
					lSub.FindProperty(CPlSubscriptionDesc.FldPort).DC.SetLongValue(c.Port);
					lSub.FindProperty(CPlSubscriptionDesc.FldSessionID).DC.SetStringValue(c.SessionID);
					lInfo.Messages.AddProperty(lSub);
				}
			}
			return lEvent;
		}

		static void Broadcast(CStdMessage aMsg)
		{
			foreach (CConnection c in mComponents)
				if (c.Subscriptions.Exists(s => s[0] == aMsg.Type && s[1] == aMsg.Category))
					Deliver(c, aMsg, null);
		}

		static void Deliver(CConnection aTo, CStdMessage aMsg, CConnection aFrom)
		{
			aMsg.Serialize();
			byte[] lBody = new byte[aMsg.Buffer.Size];
			Array.Copy(aMsg.Buffer.Buffer, lBody, lBody.Length);
			Send(aTo, aMsg.Type, aMsg.Category, lBody, aFrom);
		}

		/// <summary>One DELIVER frame: the sender's port, type, category, sender host and IP, body.</summary>
		static void Send(CConnection aTo, string aType, string aCategory, byte[] aBody, CConnection aFrom)
		{
			CBuffer lFrame = new CBuffer();
			lFrame.Add((int)Kind.DELIVER);
			lFrame.Add(aFrom == null ? mPort : aFrom.Port);
			lFrame.Add(0);
			lFrame.Add(4);
			lFrame.Add(aType);
			lFrame.Add(aCategory);
			lFrame.Add(aFrom == null ? mHostName : aFrom.HostName);
			lFrame.Add("127.0.0.1");
			lFrame.Add(aBody);
			byte[] lData = new byte[lFrame.Size + 4];
			BitConverter.GetBytes(lFrame.Size).CopyTo(lData, 0);
			Array.Copy(lFrame.Buffer, 0, lData, 4, lFrame.Size);
			try
			{
				aTo.Socket.Send(lData);
			}
			catch (Exception)
			{
			}
		}
	}
}
