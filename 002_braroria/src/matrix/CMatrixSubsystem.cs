/*
 * Connects this component to the native CSMatrix library through P/Invoke and runs the messaging
 * side as a single static subsystem. Start registers the data container types, starts the native
 * side, launches the Execute thread and subscribes to system info, method call results and refresh
 * responses. Execute pulls each message out of the native queue, hands it to the shared
 * CMessageProcessor and keeps the connected state in step with the master address. Synchronous
 * requests are matched to their results through a sequence number kept in a shared table, and
 * incoming method calls are sent to handlers registered by name. Stop signals the loop, waits
 * until Execute has finished and only then stops the native side.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections;
using System.Windows.Forms;

using braroria.pl;

namespace braroria.matrix
{
	/// <summary>Subsistem MATRIX</summary>
	public class CMatrixSubsystem
	{
		/// <summary>
		/// Keys of the property lists that carry a method call and its result; the ID key
		/// correlates a result with its request.
		/// </summary>
		public const string     PARAM_ID = "ID";
		public const string     PARAM_InParameters = "InParameters";
		public const string     PARAM_OutParameters = "OutParameters";
		public const string     PARAM_ErrorMessage = "ErrorMessage";
		public const string     PARAM_ErrorCode = "ErrorCode";
		/// <summary>
		/// 100000 ms, that is 100 seconds, passed to the native side as the request timeout.
		/// </summary>
		public const uint       DefaultTimeoutMs = 100000;

		//
		public enum ESubscriptionType
		{
			/// <summary>
			/// Event is sent to the native side as flag 1 and Message as flag 0 when a subscription
			/// is registered.
			/// </summary>
			Event,
			Message
		};

		//
		public enum ESendType
		{
			/// <summary>
			/// ToMe sets the native send flag to 1 and Normal to 0.
			/// </summary>
			ToMe,
			Normal
		};
		
		/// <summary>
		/// A second call while started returns at once, so types, threads and subscriptions are set
		/// up only once per Start/Stop cycle.
		/// </summary>
		public static void Start(string aComponentName, string aVersion, TComponentRunType aRunType)
		{
      if (HasStarted())
        return;

      // Started is set before the processor thread exists because Execute throws when it finds the
      // subsystem not started.
      mStartedEvent.Set();

      // Types are registered before anything is received, so incoming messages can build their
      // data containers.
      RegisterDataTypes();

			// Start cs matrix
			mSystemInfo = new CPlSystemInfo("");
			// Native start comes before the thread launch and the subscriptions, which go to the
			// native side through mcsRegisterReceiveMessage.
			mcsStart(aComponentName, aVersion, (int)aRunType);

			// Start the message processing procedure

			mStoppingEvent.Reset();
			mMessageProcessor.StopEvent.Reset();
			// The events are reset before the processor thread is launched; otherwise a stop
			// signal left from a previous cycle would end the new loop at once.
			mStoppedEvent.Reset();

			CMatrixSubsystem.Trace("<<<++ START MATRIX MESSAGE PROCESSOR ++>>>");

		  // Execute runs on its own thread and receives until Stop sets the stopping event.
		  new Thread(new ThreadStart(Execute)).Start();

			// Message subscriptions ...
      Subscribe(new CEventSysInfo(), new ProcessHandle(Handler_EventSysInfoChanged), ESubscriptionType.Event);
      // Method call results complete waits in SynchRequest, so without this subscription every
      // synchronous request would wait until the subsystem stops.
      Subscribe(new CEventMethodCallResult(), new ProcessHandle(Handler_EventMethodCallResult), ESubscriptionType.Event);
      Subscribe(new CEventMessage("CEventRefreshResponse"), new ProcessHandle(Handler_MessageRefreshResponse), ESubscriptionType.Event);
		}

		//----------------------------------------------------------------------
		public static void RegisterDataTypes()
		{
			// Registracija standardnih CDataContainer tipova
	    CDataContainer.RegisterDataType("void",   new CDataContainerCreator());
	    // Each name is the type key under which CDataContainer finds the creator for that kind of
	    // value.
	    CDataContainer.RegisterDataType("branch", new CBranchDataContainerCreator());
	    CDataContainer.RegisterDataType("long",   new CLongDataContainerCreator());
	    CDataContainer.RegisterDataType("int64",  new CInt64DataContainerCreator());
	    CDataContainer.RegisterDataType("bool",   new CBoolDataContainerCreator());
	    CDataContainer.RegisterDataType("double", new CDoubleDataContainerCreator());
	    CDataContainer.RegisterDataType("string", new CStringDataContainerCreator());
	    CDataContainer.RegisterDataType("date",   new CDateTimeDataContainerCreator());
	    CDataContainer.RegisterDataType("uid",    new CUIDDataContainerCreator());
		}

		//----------------------------------------------------------------------
		public static void Start(string aComponentName, string aVersion = "")
		{
			// Runs the component in RUN_TYPE_MULTI mode.
			Start(aComponentName, aVersion, TComponentRunType.RUN_TYPE_MULTI);
		}

		//----------------------------------------------------------------------
		public static void Stop()
		{
      // Does nothing when the subsystem is not running.
      if (HasStarted()) 
      {
        Trace("____STOPPING THE SUBSYSTEM...");

        // Signaliziramo zaustavljanje, tako da ce nit za obradu poruka
        // iskociti iz cekanja i zavrsiti.
        mStoppingEvent.Set();

        // Both the subsystem flag and the processor's own stop event are set, so Execute's loop
        // ends and the message processor can finish.
        mMessageProcessor.StopEvent.Set();

        Trace("____WAITING FOR MESSAGE PROCESSOR THREAD...");
        // Blocks until Execute has drained the processor and left its loop.
        mStoppedEvent.WaitOne();

        Trace("<<<-- MATRIX MESSAGE PROCESSOR STOPPED -->>>");
        // The native side is stopped last, after nothing is reading its queue any more.
        mcsStop();
      }
    }

		/// <summary>
		/// Registers the handler locally first and then asks the native side to deliver this type
		/// and category; the last argument 1 subscribes and 0 cancels. The returned handler ID is
		/// the key for Unsubscribe.
		/// </summary>
		public static Guid Subscribe(CMessage aMsg, CMessageHandler aHandler, ESubscriptionType aSubscriptionType = ESubscriptionType.Message)
		{
			// jedan handler per poruci
			mMessageProcessor.Register(aMsg, aHandler);

			// Event subscriptions pass 1 as the event flag and message subscriptions pass 0.
			mcsRegisterReceiveMessage(aMsg.Type, aMsg.Category, (aSubscriptionType == ESubscriptionType.Event ? 1 : 0), 1);

			return aHandler.ID;
		}

		/// <summary>
		/// Wraps a plain delegate; aIsBlocking is handed to CMethodMessageHandler unchanged.
		/// </summary>
		public static Guid Subscribe(CMessage aMsg, ProcessHandle aHandle, ESubscriptionType aSubscriptionType = ESubscriptionType.Message, bool aIsBlocking = false)
		{
			return Subscribe(aMsg, new CMethodMessageHandler(aHandle, aIsBlocking), aSubscriptionType);
		}
		
		//----------------------------------------------------------------------
		public static void Unsubscribe(Guid aSubscriptionID)
		{
			// Removes only the local handler; the native registration for the type stays in place.
			mMessageProcessor.Unregister(aSubscriptionID);
		}
		
		//----------------------------------------------------------------------
		public static void Unsubscribe(Guid aSubscriptionID, string aMsgType, string aMsgCategory, bool aIsEvent)
		{
			Unsubscribe(aSubscriptionID);
			// Passes 0 as the last argument to cancel the native delivery of this type and
			// category.
			mcsRegisterReceiveMessage(aMsgType, aMsgCategory, (aIsEvent ? 1 : 0), 0);
		}
		
		//----------------------------------------------------------------------
		public static void Unsubscribe(Guid aSubscriptionID, CMessage aMsg, bool aIsEvent)
		{
			Unsubscribe(aSubscriptionID, aMsg.Type, aMsg.Category, aIsEvent);
		}


		//----------------------------------------------------------------------
		// Metode
		//----------------------------------------------------------------------
    public static void RegisterMethod(string aMethodName, COMMethodHandler aHandler)
    {
			// The lock keeps the check, the subscription and the insertion together, so two
			// threads cannot register the same name twice.
			lock (mOMMethodsHandlers)
			{
	      // A second registration of a name is ignored and the first handler stays in use.
	      if (mOMMethodsHandlers.Contains(aMethodName))
	      	return;
	      	
	      // Calls arrive as events that all go to Handler_EventMethodCall, which picks the handler
	      // from this table.
	      Subscribe(new CEventMethodCall(aMethodName), 
	      					new ProcessHandle(Handler_EventMethodCall), ESubscriptionType.Event);
	      
	      // method handler
	      mOMMethodsHandlers.Add(aMethodName, aHandler);
	      
	      // MS matrix method registration
	      mcsRegisterMethod(aMethodName);
			}
    }

		public static void RegisterMethod(string aMethodName, ProcessOMMethodHandle aHandler)
		{
			RegisterMethod(aMethodName, new CMethodOMMethodHandler(aHandler));
		}

		public static void RegisterMethod(string aMethodName, ProcessOMMethodHandle aHandler, Control aControl)
		{
			RegisterMethod(aMethodName, new CControlOMMethodHandler(aHandler, aControl));
		}

    /// <summary>
    /// Serialize fills aMsg.Buffer, which is then passed to the native side with its size, type and
    /// category.
    /// </summary>
    public static bool Send(CMessage aMsg, ESendType aSendType = ESendType.Normal)
    {
    	aMsg.Serialize();

      return mcsSendRawMessage(aMsg.Buffer.Buffer, aMsg.Buffer.Size,
															 aMsg.Type, aMsg.Category,
															 (aSendType == ESendType.ToMe ? 1 : 0));
    }

    public static bool SendToMe(CMessage aMsg)
    {
      return Send(aMsg, ESendType.ToMe);
    }

		//----------------------------------------------------------------------
		public static bool SynchRequest(string aComponentName, string aMethodName, CPropertyList aInParameters, 
																		ref CPropertyList outParameters, ref CError outError,
																		string aObjectPath = "", uint aTimeOutMs = DefaultTimeoutMs, TPriority aPriority = TPriority.PRIORITY_NORMAL, RefreshResponseHandler aRefreshResponseHandler = null)
		{
      // Input parameters are saved into a buffer because the native side takes them as raw bytes.
      CBuffer inBuf = new CBuffer();

			CPropertyList.Save(aInParameters, inBuf);

      // get unique id
      uint lSeq = (uint)mSequence.Next;

      // call result handler
      CMethodCallResultHandler lHandler = new CMethodCallResultHandler();
      // Refresh responses for this request are passed to the callback while the request is
      // pending.
      lHandler.RefreshResponseHandler = aRefreshResponseHandler;

      // The handler is stored before the request goes out, so a result that arrives quickly always
      // finds it.
      lock (mMethodCallResultHandlers) 
			{
        mMethodCallResultHandlers.Add(lSeq, lHandler);
      }

			Trace(String.Format("---@--> sending synch request for id={0}", lSeq));

			// metoda se salje MS komponenti sa navedenim imenom:
			// - ako ime nije navedeno, msgserver uzima default u sistemskom kontekstu (SysDefaultCom)
			// - zadato ime metode: aMethodName
			// - zadati ulazni parametri: aInParameters
			mcsSendRequest ( 
				aComponentName
				, aObjectPath
				, aMethodName
				, inBuf.Buffer
				, aTimeOutMs
				, (int)aPriority
				, lSeq
				);

      // A timeout of 0 sends without waiting: it returns true and leaves outParameters and
      // outError as they were.
      if (aTimeOutMs > 0) 
			{
				// Waits in 100 ms slices until Handler_EventMethodCallResult sets the event or the
				// subsystem starts stopping; the native side gets the timeout, and this loop has
				// no limit of its own.
				while (true) 
				{
					if (CMatrixSubsystem.IsStopping())
						break;
					else if (lHandler.ProcessedEvent.WaitOne(100, true))
						break;
				}
      }
      else
        return true;

      // Copies whatever the result handler filled in.
      outParameters = lHandler.outParameters;
      outError = lHandler.outError;

			// Success is judged only by the error the callee returned.
			return outError.Ok();
		}

		//
		public static bool SynchRequest(string aComponentName, string aObjectPath, string aMethodName, CPropertyList aInParameters)
		{
			// Result and error are kept in locals and dropped; the caller sees only success or
			// failure.
			CPropertyList lResult = new CBranch();
			CError lError = new CError();
			return SynchRequest(aComponentName, aMethodName, aInParameters, ref lResult, ref lError, aObjectPath, DefaultTimeoutMs, TPriority.PRIORITY_NORMAL);
		}

    public static CAddress GetMasterAddress()
    {
      // Returns a copy made under the lock, so a caller never sees an address half updated by
      // UpdateMasterAddress.
      lock (mMasterAddress)
      	return new CAddress(mMasterAddress.Port, mMasterAddress.HostName, mMasterAddress.SessionID);
    }

    public static bool IsStopping()
    {
      // WaitOne(0) checks the flag without blocking.
      return mStoppingEvent.WaitOne(0, true);
    }

    public static bool IsConnected()
    {
      return mIsConnectedEvent.WaitOne(0, true);
    }

    public static bool HasStarted()
    {
      return mStartedEvent.WaitOne(0, true);
    }

    public static void Trace(string aMsg)
    {
      // Messages longer than 2000 characters are cut to their first 2000 before tracing.
      mcsTrace(aMsg.Length > 2000 ? aMsg.Substring(0, 2000) : aMsg);
    }

    //
    public static CPlSystemInfo GetSystemInfo()
    {
      // Hands out a copy, so callers can keep it while a system info event replaces the shared
      // object.
      lock (mSystemInfo)
        return new CPlSystemInfo(mSystemInfo);
    }

		//
		public static bool WaitForComponent(string aComponentName, TComponentState aState, uint aTimeOutMs)
		{
			// Checks every 500 ms until the timeout, counting 0 as well as aTimeOutMs: with 2000
			// ms it checks 5 times (0, 500, 1000, 1500 and 2000) and sleeps after each miss, about
			// 2.5 s in all. Stopping ends the wait at once with false.
			for (int l = 0; !IsStopping() && l <= aTimeOutMs; l += 500)
			{
				CPlComponentDesc lComponent = GetSystemInfo().FindComponent(aComponentName);

				// A component missing from the system info counts as idle; otherwise its state has
				// to match exactly.
				if ((lComponent == null && aState == TComponentState.STATE_IDLE) ||
						(lComponent != null && lComponent.State == (int)aState))
					return true;

				System.Threading.Thread.Sleep(500);
			}
			return false;
		}

	  //
	  public static bool WaitForComponentInit(string aComponentName, uint aTimeOutMs)
	  {
	    return WaitForComponent(aComponentName, TComponentState.STATE_INITIALIZED, aTimeOutMs);
	  }

		//
		public static void RefreshSysInfoEvents()
		{
	  	mcsRefreshSysInfoEvents();
		}

    public static void SetAvailableHosts(string aHosts)
    {
    	mcsSetAvailableHosts(aHosts);
    }

    public static void SetHostsAliases(string aHostsAliases)
    {
    	mcsSetHostsAliases(aHostsAliases);
    }

    //
    public static void SetCfgItem(string aPath, string aNewValue)
    {
    	mcsSetCfgItem(aPath, aNewValue);
    }

		//
		public static unsafe string GetCfgItem(string aPath)
		{
			return Functions.BytesToString(mcsGetCfgItem(aPath));
		}

		//
		public static void ForceSaveConfig()
		{
  		mcsForceSaveConfig();
		}

    //
    public static void SetComponentState(TComponentState aState)
    {
    	mcsSetComponentState((int)aState);
    }

    //
    public static TComponentState GetComponentState()
    {
      return (TComponentState)mcsGetComponentState();
    }

    //
    public static unsafe string GetCSMatrixDllVersion()
    {
    	return Functions.BytesToString(mcsGetVersion());
    }

    //
    public static unsafe string GetZXVersion()
    {
    	return Functions.BytesToString(mcsGetZXVersion());
    }

    //
    public static string GetVersion()
    {
      return "1.2.1";
    }

		//
    private static CMessageProcessor mMessageProcessor = new CMessageProcessor();
    /// <summary>
    /// Method name to COMMethodHandler, read by Handler_EventMethodCall under the same lock.
    /// </summary>
    private static Hashtable mOMMethodsHandlers = new Hashtable();
    /// <summary>
    /// Request sequence number to CMethodCallResultHandler; an entry stays until its result
    /// arrives.
    /// </summary>
    private static Hashtable mMethodCallResultHandlers = new Hashtable();
    private static Hashtable mOMMethodsResultsHandlers = new Hashtable();

    //
    private static ManualResetEvent mStoppingEvent = new ManualResetEvent(false);
    /// <summary>
    /// Set by Execute as its last step; Stop waits on it.
    /// </summary>
    private static ManualResetEvent mStoppedEvent = new ManualResetEvent(false);
    /// <summary>
    /// Set by Start and cleared by Execute when it ends.
    /// </summary>
    private static ManualResetEvent mStartedEvent = new ManualResetEvent(false);
    /// <summary>
    /// Set and cleared only by SetConnected and SetDisconnected on the Execute thread.
    /// </summary>
    private static ManualResetEvent mIsConnectedEvent = new ManualResetEvent(false);
    private static CSequence mSequence = new CSequence(0, 1);
    /// <summary>
    /// Also used as the lock object for its own fields.
    /// </summary>
    private static CAddress mMasterAddress = new CAddress();

		/// <summary>Cd.sistemu</summary>
    private static CPlSystemInfo mSystemInfo = null;
		
    // dllname
    private const string mDLLName = "CSMatrix";

//---Dll export-----
#region Matrix

// MESSAGE, in CSMatrix.dll  ..............................................................
// prijem poruka .........................................................................

    [DllImport(mDLLName, EntryPoint = "mcsStart")]
    static extern bool mcsStart(string aComponentName, string aVersion, int aComponentRunType);

    [DllImport(mDLLName, EntryPoint = "mcsStop")]
    static extern bool mcsStop();

    [DllImport(mDLLName, EntryPoint = "mcsRegisterReceiveMessage")]
    static extern void mcsRegisterReceiveMessage(string aMessageType, string aCategory, int aIsEvent, int aIsSubscribe);

    [DllImport(mDLLName, EntryPoint = "mcsWaitForMessage")]
    static extern unsafe bool mcsWaitForMessage(ref int outBufSize, ref byte* outMessageType, ref byte* outCategory, ref int outPort, ref byte* outHostName, ref byte* outIP);

    [DllImport(mDLLName, EntryPoint = "mcsSupplyMessage")]
    static extern unsafe bool mcsSupplyMessage(byte* outMsgBuf);

//  poruke obrade ......................................................................

    [DllImport(mDLLName, EntryPoint = "mcsGetMasterAddress")]
    static extern unsafe bool mcsGetMasterAddress(ref int outPort, ref byte* outHostName, ref byte* outIP);

    [DllImport(mDLLName, EntryPoint = "mcsSendRawMessage")]
    static extern bool mcsSendRawMessage(byte[] aMsgBuf, int aBufSize, string aMsgType, string aCategory, int aSendToMe);



// ostali funkcije  .......................................................................

    [DllImport(mDLLName, EntryPoint = "mcsTrace")]
    static extern void mcsTrace(string aTraceMsg);

    [DllImport(mDLLName, EntryPoint = "mcsSetAvailableHosts")]
    static extern bool mcsSetAvailableHosts(string aHosts);

    [DllImport(mDLLName, EntryPoint = "mcsSetHostsAliases")]
    static extern bool mcsSetHostsAliases(string aHostsAliases);

    [DllImport(mDLLName, EntryPoint = "mcsRefreshSysInfoEvents")]
    static extern bool mcsRefreshSysInfoEvents();

    /// <summary>
    /// Reads the master address from the native side and returns true only when the port is not 0
    /// and the address equals the one read the time before. If the port changes from 0 to 5000 the
    /// call returns false, and the next call that still sees 5000 returns true, so the master must
    /// stay put across two reads before it counts as connected.
    /// </summary>
    static bool UpdateMasterAddress()
    {
    	lock (mMasterAddress)
    	{
		    // A copy of the old value, compared after the fields are overwritten in place.
		    CAddress lOldAddr = new CAddress(mMasterAddress.Port,mMasterAddress.HostName, mMasterAddress.SessionID);
		    unsafe {
		      byte* lHostName = null;
		      byte* lIP = null;
		      // The port is written straight into the shared object; the strings arrive as native
		      // pointers.
		      mcsGetMasterAddress(ref mMasterAddress.Port, ref lHostName, ref lIP);
		      mMasterAddress.HostName = Functions.BytesToString(lHostName);
		      // The native IP text is stored in SessionID.
		      mMasterAddress.SessionID = Functions.BytesToString(lIP);
		    };
		    return (mMasterAddress.Port == 0) ? false : ((lOldAddr.Port == mMasterAddress.Port) && (lOldAddr.HostName == mMasterAddress.HostName) && (lOldAddr.SessionID == mMasterAddress.SessionID));
    	}
    }

    /// <summary>
    /// Raises the flag first, so handlers of CEventConnected already see IsConnected as true.
    /// </summary>
    static void SetConnected()
    {
      mIsConnectedEvent.Set();
      mMessageProcessor.SendEvent(new CEventConnected());
    }

    /// <summary>
    /// Clears the flag before CEventDisconnected is sent, for the same reason.
    /// </summary>
    static void SetDisconnected()
    {
      mIsConnectedEvent.Reset();
      mMessageProcessor.SendEvent(new CEventDisconnected());
    }

    /// <summary>
    /// Receive loop of the subsystem, running until the stopping event is set.
    /// </summary>
    static unsafe void Execute()
    {
      int lMsgSize = 0;
      string lMsgType = "";
      string lMsgCat = "";
      int lSenderPort = 0;
      string lSenderHostName = "";
      string lSenderIP = "";

      while (!IsStopping()) {
        try {
          byte* lMsgTypeBuf = null;
          byte* lMsgCatBuf = null;
          byte* lSenderHostNameBuf = null;
          byte* lSenderIPBuf = null;
          // When a message is waiting, its size, type, category and sender come back first; the
          // body is fetched by a second call.
          if (mcsWaitForMessage(ref lMsgSize, ref lMsgTypeBuf, ref lMsgCatBuf, ref lSenderPort, ref lSenderHostNameBuf, ref lSenderIPBuf)) {
            lMsgType = Functions.BytesToString(lMsgTypeBuf);
            lMsgCat = Functions.BytesToString(lMsgCatBuf);
            lSenderHostName = Functions.BytesToString(lSenderHostNameBuf);
            lSenderIP = Functions.BytesToString(lSenderIPBuf);

            // The buffer gets the size reported by the wait call, and fixed pins it while the
            // native side copies the body in.
            byte[] lBuffer = new byte[lMsgSize];
            fixed(byte* lBuf = lBuffer) {
              // A message is dispatched only if the native copy succeeded.
              if (mcsSupplyMessage(lBuf))
                mMessageProcessor.ProcessMessage(new CMessage(lBuffer, lMsgType, lMsgCat), new CAddress(lSenderPort, lSenderHostName, lSenderIP));
            }

            // While disconnected, every received message also checks whether the master address
            // has settled.
            if (!IsConnected()) {
              if (UpdateMasterAddress()) {
                SetConnected();
              }
            }

          } else {
            // Without a message the loop checks its state: not started throws into the catch
            // below, which ends the thread.
            if (!HasStarted())
              throw new Exception("The Matrix subsystem has been not started");

            if (IsStopping())
              break;

            // Without traffic the connection state follows the master address in both directions.
            if (UpdateMasterAddress()) {
              if (!IsConnected()) {
                SetConnected();
              }
            } else {
              if (IsConnected()) {
                SetDisconnected();
              }
            }
          }
        } catch (Exception E) {
          // Errors are traced and the loop continues after a one second pause, so a failing native
          // call does not spin.
          mcsTrace ("!!! Exception: " + E.ToString());
          // Once the subsystem is no longer started the exception is thrown again, which ends this
          // thread without setting the stopped event.
          if (!HasStarted())
            throw new Exception(E.ToString());

          System.Threading.Thread.Sleep(1000);
        }
      }
      Trace("____WAITING FOR MESSAGE PROCESSOR...");
      // Lets the processor finish its work before the stopped signal releases Stop.
      mMessageProcessor.Wait();

      Trace("----THE MAIN WORKING THREAD HAS STOPPED----");
      // Clearing started before stopped is signalled allows a Start right after Stop to run the
      // full sequence again.
      mStartedEvent.Reset();
      mStoppedEvent.Set();
    }

    //  ------  Sistemske poruke .............................................................
    static void Handler_EventSysInfoChanged(CMessage aMsg, CAddress aSender)
    {
      // Replaces the whole shared system info with the one carried by the event.
      CEventSysInfo lEvent = new CEventSysInfo(aMsg);
      lEvent.Deserialize();

      lock (mSystemInfo)
      {
        mSystemInfo = lEvent.SysInfo;
        Trace("---iii---SYSTEM INFO HAS CHANGED");
      }
    }

    /// <summary>
    /// Completes a SynchRequest: the result's ID finds the waiting handler, which is then removed,
    /// filled and signalled.
    /// </summary>
    static void Handler_EventMethodCallResult(CMessage aMsg, CAddress aSender)
    {
      CEventMethodCallResult lEvent = new CEventMethodCallResult(aMsg);
      lEvent.Deserialize();

      CMethodCallResultHandler lHandler = null;
      // The ID is the sequence number that SynchRequest sent as the internal ID.
      uint lID = lEvent.Root.FindPropertyV(PARAM_ID).DC.GetULongValue();

      lock (mMethodCallResultHandlers) 
      {
        // The entry is removed inside the lock, so a result delivered twice finds nothing the
        // second time and is only traced.
        if (mMethodCallResultHandlers.Contains(lID)) 
				{
          lHandler = (CMethodCallResultHandler)mMethodCallResultHandlers[lID];

					// uklanjanje handlera
					mMethodCallResultHandlers.Remove(lID);
				}
      }

      if (lHandler != null) 
			{
        // Parameters and error are stored before ProcessedEvent is set, because the waiting thread
        // reads them as soon as it wakes.
        lHandler.outParameters = lEvent.Root.FindPropertyV(PARAM_OutParameters);

        lHandler.outError = new CError(lEvent.Root.FindPropertyV(PARAM_ErrorMessage).DC.GetStringValue(),
        															 lEvent.Root.FindPropertyV(PARAM_ErrorCode).DC.GetLongValue());

        lHandler.ProcessedEvent.Set();
      } 
			else
      {
        // A result with no pending request is only traced.
        Trace("!!! Handler_EventMethodCallResult: Unknown method call handler=" + lID.ToString());
      }
    }

    static void Handler_MessageRefreshResponse(CMessage aMsg, CAddress aSender)
    {
      CStdMessage lMsg = new CStdMessage(aMsg);
      lMsg.Deserialize();

      // Progress reports are matched by RequestID and leave the pending entry in place, unlike the
      // final result.
      uint lID = lMsg.Root.FindPropertyV("RequestID").DC.GetULongValue();
			Trace(String.Format("<---@--- received MessageRefreshResponse for id={0}", lID));

      // The callback runs while the table lock is held, so a slow callback also delays new
      // requests and result delivery.
      lock (mMethodCallResultHandlers) 
      {
        if (mMethodCallResultHandlers.Contains(lID)) 
        {
          CMethodCallResultHandler lHandler = (CMethodCallResultHandler)mMethodCallResultHandlers[lID];
          RefreshResponseHandler lRefreshResponseHandler = lHandler.RefreshResponseHandler;
          // Requests without a callback ignore progress reports.
          if (lRefreshResponseHandler != null)
	          lRefreshResponseHandler(lMsg.Root.GetProperty("Total").DC.GetLongValue(),
						                            lMsg.Root.GetProperty("Executed").DC.GetLongValue(),
						                            lMsg.Root.GetProperty("Message").DC.GetStringValue());
        }
      }
    }
    

    /// <summary>
    /// Serves an incoming call to a method registered with RegisterMethod and always sends a result
    /// back, with an error when no handler is found.
    /// </summary>
    static void Handler_EventMethodCall(CMessage aMsg, CAddress aSender)
    {
      CEventMethodCall lEvent = new CEventMethodCall(aMsg);
      lEvent.Deserialize();

      CError lError = new CError();
      CBranch lOutParameters = new CBranch(PARAM_OutParameters);

      // invoke the function
      COMMethodHandler lHandler = null;
      // The handler is taken under the lock but run outside it, so a long method does not block
      // registration.
      lock (mOMMethodsHandlers) 
      {
        // Looks the handler up by the incoming message's type.
        if (mOMMethodsHandlers.Contains(aMsg.Type)) 
        	lHandler = (COMMethodHandler)mOMMethodsHandlers[aMsg.Type];
      }


      // The handler fills lOutParameters and lError in place; an unknown method produces only an
      // error message.
      if (lHandler != null)
      		lHandler.ProcessMethod(lEvent.Root.FindPropertyV(PARAM_InParameters), lOutParameters, lError);
      else
      		lError.Error("Method " + aMsg.Type + " has been not registered");

      
      // prepare a message with result
      CBranch lResult = new CBranch();
      // The request's ID is copied into the result so the native side can match it to the call.
      lResult.AddProperty(lEvent.Root.FindPropertyV(PARAM_ID)); // da zna matrix
      lResult.AddPropertyValue(PARAM_ErrorCode, lError.ErrorCode);
      lResult.AddPropertyValue(PARAM_ErrorMessage, lError.ErrorMessage);
      lResult.AddProperty(lOutParameters);

			CBuffer outBuf = new CBuffer();
			CPropertyList.Save(lResult, outBuf);
      // The serialized result goes back through the native side to the caller.
      mcsPutMethodResult(outBuf.Buffer);
    }
    
    // Methods
	#region Matrix_Methods

    [DllImport(mDLLName, EntryPoint = "mcsRegisterMethod")]
    static extern void mcsRegisterMethod(string aMethodName);

    [DllImport(mDLLName, EntryPoint = "mcsPutMethodResult")]
    static extern void mcsPutMethodResult(byte[] aMsgBuf);

    [DllImport(mDLLName, EntryPoint = "mcsSendRequest")]
    static extern void mcsSendRequest(string aComponentName, string aObjectPath, string aMethodName, byte[] aInParametersBuf, uint aTimeOutMs, int aPriority, uint aInternalID);

#endregion Matrix_Methods


// registry ..........................................................................
  // konfiguracije
  [DllImport(mDLLName, EntryPoint = "mcsSetCfgItem")]
  static extern bool mcsSetCfgItem(string aPath, string aNewValue);

  [DllImport(mDLLName, EntryPoint = "mcsGetCfgItem")]
  static extern unsafe byte* mcsGetCfgItem(string aPath);

  [DllImport(mDLLName, EntryPoint = "mcsForceSaveConfig")]
  static extern bool mcsForceSaveConfig();

#region sve mjenjane
  
    // promjene komponenti
  [DllImport(mDLLName, EntryPoint = "mcsSetComponentState")]
  static extern void mcsSetComponentState(int aState);

    // info
  [DllImport(mDLLName, EntryPoint = "mcsGetComponentState")]
  static extern int mcsGetComponentState();

#endregion jedina ostala

#endregion Matrix

//----Version
  [DllImport(mDLLName, EntryPoint = "mcsGetVersion")]
  static extern unsafe byte* mcsGetVersion();

  [DllImport(mDLLName, EntryPoint = "mcsGetZXVersion")]
	static extern unsafe byte* mcsGetZXVersion();
//------------
	}// end class
}// end namespace
