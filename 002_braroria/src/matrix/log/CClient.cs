/*
 * Works with a remote log server through synchronous Matrix requests. OpenSession sends the
 * filters, keeps the session handle it gets back, reports the first record count and subscribes to
 * notifications whose message type is that handle in the log category. Fetch reads pages of
 * records for the open session, and CloseSession cancels the subscription and releases the handle
 * on the server. Notifications reach the caller's callback directly or through a control's
 * BeginInvoke.
 */
using System;
using System.Windows.Forms;

using braroria.pl;

namespace braroria.matrix.log
{
	/// <summary>Klijent loga</summary>
	public class CClient
	{
		public const string     CFG_LOG_DEFAULT_LANGUAGE = "def_lang";
		
    // CLog konstante
    public const string     SEVERITY_Info = "Info";
    public const string     SEVERITY_Success = "Success";
    public const string     SEVERITY_Warning = "Warning";
    public const string     SEVERITY_Error = "Error";
    public const string     SEVERITY_Unknown = "Unknown";
    
		/// <summary>
		/// Lists the severity constants in the order Info, Success, Warning, Error, Unknown, so
		/// index 0 is Info and index 4 is Unknown.
		/// </summary>
		public static string[] SeverityNames = {SEVERITY_Info, SEVERITY_Success, SEVERITY_Warning, SEVERITY_Error, SEVERITY_Unknown};
				
    // Matrix konstante
    public const string     CAT_LOG = "_cat_dao_trace_log";
    /// <summary>
    /// Method names called on the log server, and the parameter keys they use.
    /// </summary>
    public const string     METHOD_LOG_OpenSession = "OpenSession";
    public const string     METHOD_LOG_CloseSession = "CloseSession";
    public const string     METHOD_LOG_Fetch = "Fetch";
    public const string     PARAM_LOG_FilterIDs = "FilterIDs";
    public const string     PARAM_LOG_FilterSeverities = "FilterSeverities";
    public const string     PARAM_LOG_FilterComponents = "FilterComponents";
    public const string     PARAM_LOG_FilterHosts = "FilterHosts";
    public const string     PARAM_LOG_Handle = "FilterHandle";
    public const string     PARAM_LOG_Count = "Count";
    public const string     PARAM_LOG_FirstRecord = "FirstRecord";
    public const string     PARAM_LOG_Lang = "Lang";

    // Notifikacija
    public const string     LOG_NOTIFICATION_FLD_COUNT = "Count";
    public const string     LOGRECORDS_NAME = "Records";

    // Imena polja
    public const string     LOGFLD_MessageID = "ID";
    public const string     LOGFLD_MessageSeverity = "Severity";
    public const string     LOGFLD_MessageComponent = "Component";
    public const string     LOGFLD_MessageComponentSession = "ComponentSession";
    public const string     LOGFLD_MessageHost = "Host";
    public const string     LOGFLD_MessageTime = "Time";
    public const string     LOGFLD_MessageText = "Text";




		//		
		public CClient(string aLogServerName, string aLogObjectName)
		{
			mLogServerName = aLogServerName;
			mLogObjectName = aLogObjectName;
		}
		
		//		
		public CClient(string aLogServerName)
		{
			// The object name keeps its default "Log".
			mLogServerName = aLogServerName;
		}


    public bool OpenSession(string aMessageIDs, string aSeverities, string aComponents, string aHosts, ref CError outError)
    {
      // Null filters become empty strings before they are sent.
      mMessageIDs = aMessageIDs == null ? "" : aMessageIDs;
      mSeverities = aSeverities == null ? "" : aSeverities;
      mComponents = aComponents == null ? "" : aComponents;
      mHosts = aHosts == null ? "" : aHosts;

			// Any session already open is closed first, so one client holds at most one session
			// and one subscription.
			CloseSession();

			CPropertyList lParams = new CBranch();
			CPropertyList lOutPar = null;

      lParams.AddPropertyValue(PARAM_LOG_FilterIDs, mMessageIDs);
      lParams.AddPropertyValue(PARAM_LOG_FilterSeverities, mSeverities);
      lParams.AddPropertyValue(PARAM_LOG_FilterComponents, mComponents);
      lParams.AddPropertyValue(PARAM_LOG_FilterHosts, mHosts);

      // On failure outError carries the reason and mSession stays empty, because the old session
      // is already closed.
      if (CMatrixSubsystem.SynchRequest(mLogServerName, METHOD_LOG_OpenSession, lParams, ref lOutPar, ref outError,
        																mLogObjectName, CMatrixSubsystem.DefaultTimeoutMs, TPriority.PRIORITY_HIGHEST))
			{
				lock (mSessionLock)
				{
					// The handle names the session both in later requests and as the type of its
					// notification messages.
					mSession = lOutPar.FindPropertyV(PARAM_LOG_Handle).DC.GetStringValue();
					// Reports the starting record count with an empty record branch before any
					// notification arrives.
					RecordsNotify(lOutPar.FindPropertyV(LOG_NOTIFICATION_FLD_COUNT).DC.GetLongValue(), new CBranch());
					mNotifMessageID = CMatrixSubsystem.Subscribe(new CStdMessage(mSession, CAT_LOG),
								new ProcessHandle(MsgHandler_Notification));
				}

				return true;
			} else
				return false;
    }

    public bool OpenSession(ref CError outError)
    {
      return OpenSession("", "", "", "", ref outError);
    }

		//
    public void CloseSession()
    {
			lock (mSessionLock)
			{
	      // Does nothing when no session is open.
	      if (mSession.Length > 0)
	      {
	        CPropertyList lInParameters = new CBranch();
	        lInParameters.AddPropertyValue(PARAM_LOG_Handle, mSession);

	        // The subscription is dropped before the handle is cleared and the server is told, so
	        // no notification arrives for a session that is being closed. The server's reply is
	        // not checked.
	        CMatrixSubsystem.Unsubscribe(mNotifMessageID, mSession, CAT_LOG, false);
	        mSession = "";
	        CMatrixSubsystem.SynchRequest(mLogServerName, mLogObjectName, METHOD_LOG_CloseSession, lInParameters);
	      }
			}
    }

    public bool IsOpen()
    {
			lock (mSessionLock)
				return mSession.Length > 0;
    }

    // notification
    public void SetEventNotification(EventNotification aEvent, Control aControl)
    {
    	lock(this)
    	{
      	mWhenNotification = aEvent;
      	mEventControl = aControl;
      }
    }
    
    //
    public CPropertyList Fetch(int aFirstRecord, int aCount, string aLang, ref CError outError)
    {
			CPropertyList lInParameters = new CBranch();
			CPropertyList lOutParameters = null;

			lInParameters.AddPropertyValue(PARAM_LOG_FirstRecord, aFirstRecord);
			lInParameters.AddPropertyValue(PARAM_LOG_Count, aCount);
			lInParameters.AddPropertyValue(PARAM_LOG_Lang, aLang);
			lInParameters.AddPropertyValue(PARAM_LOG_Handle, mSession);

			// Records come from the Records branch of the result; on failure an empty branch is
			// returned and outError says why.
			if (CMatrixSubsystem.SynchRequest(mLogServerName, METHOD_LOG_Fetch, lInParameters, ref lOutParameters, ref outError, mLogObjectName, CMatrixSubsystem.DefaultTimeoutMs, TPriority.PRIORITY_HIGHEST))
				return lOutParameters.FindPropertyV(LOGRECORDS_NAME);
			else
				return new CBranch();
    }

		//
    public CPropertyList Fetch(int aFirstRecord, int aCount, ref CError outError)
    {
      // Passes CFG_LOG_DEFAULT_LANGUAGE as the language value.
      return Fetch(aFirstRecord, aCount, CFG_LOG_DEFAULT_LANGUAGE, ref outError);
    }

		//
		private string mLogServerName;
		//
		private string mLogObjectName = "Log";

    // state
    private string mSession = ""; // session handle
    // Guards mSession; the handle itself is replaced, and the empty string is shared by all.
    private object mSessionLock = new object();
    /// <summary>
    /// Handler ID returned by Subscribe, needed to unsubscribe in CloseSession.
    /// </summary>
    private Guid mNotifMessageID = Guid.Empty;
    private string mMessageIDs = "";
    private string mSeverities = "";
    private string mComponents = "";
    private string mHosts = "";

		//
    private EventNotification mWhenNotification;
    private Control            mEventControl = null;
    
    // Events ......................................................
    private void RecordsNotify(long aCount, CPropertyList aRecord)
    {
      // Locks the same object as SetEventNotification, so the callback and its control are always
      // read as a pair.
      lock(this) 
      {
        if (mWhenNotification != null) 
        {
          // With no control the callback runs on the calling thread. With a control, BeginInvoke
          // queues it for the UI thread in the order the notifications came, and nothing waits
          // for it: neither this lock nor the message thread, which may owe the UI thread the
          // result of a Fetch.
          if (mEventControl == null)
            mWhenNotification(aCount, aRecord);
          else 
          {
            mEventControl.BeginInvoke(mWhenNotification, new object [] { aCount, aRecord });
          }
        }
      }
    }

    //
    private void MsgHandler_Notification(CMessage aMsg, CAddress aSender)
    {
      // Passes the record count and the Records branch of each notification on to the callback.
      CStdMessage lMsg = CStdMessage.Deserialize(aMsg);
      RecordsNotify(lMsg.Root.FindPropertyV(LOG_NOTIFICATION_FLD_COUNT).DC.GetLongValue(),
                    lMsg.Root.FindPropertyV(LOGRECORDS_NAME));
    }
    
	}
}
