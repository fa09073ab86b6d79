using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using braroria.pl;

namespace braroria.matrix
{
  
  /// <summary>
  /// Restore reads port, host, then session ID; the writer must keep this order.
  /// </summary>
  public class CAddress : CSerialObject
  { // В этом классе инкапсулирован адрес процесса, который обрабатывает сообщения.
    public CAddress()
    {
    }

    public CAddress(int aPort, string aHostName, string aSessionID)
    {
      Port = aPort;
      HostName = aHostName;
      SessionID = aSessionID;
    }

    /// <summary>
    /// Example: host "h1" with port 5000 gives "h1/5000".
    /// </summary>
    public string GetFullName()
    {
      return string.Format("{0}/{1}", HostName, Port);
    }

    public override void Restore(byte[] aBuf, ref int outPos)
    {
      Port = CSerialObject.RestoreInt(aBuf, ref outPos);
      HostName = CSerialObject.RestoreString(aBuf, ref outPos);
      SessionID = CSerialObject.RestoreString(aBuf, ref outPos);
    }

    public string HostName = "";
    public string SessionID = "";
    public int Port;
  };

  public class CMessageHandler
  {
    /// <summary>
    /// Blocking handlers are the ones CMessageProcessor runs on a new thread of their own;
    /// non-blocking ones run inline under its lock.
    /// </summary>
    public CMessageHandler(bool aIsBlocking = true)
    {
      mIsBlocking = aIsBlocking;
    }

    // Обработчик всегда обрабатывает поступающие сообщения синхронно.
    // Процедуру отправки сообщения нужно реализовывать так, чтобы обрабатывающая
    // процедура как можно быстрее завершалась.
    public virtual void ProcessMessage(CMessage aMsg, CAddress aSender)
    {
    }

		public bool IsBlocking()
		{ // Нужно ли выполнять обработчик последовательно, или можно в отдельном потоке?
			return mIsBlocking;
		}

    public Guid ID
    { // Идентификатор обработчика, который используется
      // для выделения обработчика из числа остальных.
      get
      {
        return mID;
      }
    }

    /// <summary>
    /// Each handler gets a new GUID, so Unregister tells apart two registrations of the same
    /// delegate.
    /// </summary>
    Guid mID = Guid.NewGuid();

    bool mIsBlocking = true;
  };

  public class CMethodMessageHandler : CMessageHandler
  { // Этот класс - обработчик сообщений, реализованный как вызов делегата.
    // Делегат вызывается синхронно.
    public CMethodMessageHandler(ProcessHandle aHandle, bool aIsBlocking = true)
      : base(aIsBlocking)
    {
      mHandle = aHandle;
    }

    public override void ProcessMessage(CMessage aMsg, CAddress aSender)
    { // Вызываем делегат в синхронном режиме.
      mHandle(aMsg, aSender);
    }

    protected ProcessHandle mHandle;
  };

	public class CControlMethodMessageHandler : CMethodMessageHandler
  { // Этот класс - обработчик сообщений, реализованный как вызов делегата.
    // Делегат вызывается в режиме синхронизации с потоком контрола.

    public CControlMethodMessageHandler(ProcessHandle aHandle,
                              Control aControl, bool aIsBlocking = true)
      : base(aHandle, aIsBlocking)
    {
      mControl = aControl;
    }

    /// <summary>
    /// Control.Invoke waits until the UI thread has run the delegate, so this call blocks the
    /// caller for that long.
    /// Only a blocking handler, on a thread of its own, waits so. A non-blocking one runs on the
    /// message thread, which must never wait for a window's thread (that thread may be waiting for
    /// a result the message thread has yet to deliver), so BeginInvoke queues the delegate; the
    /// control's thread still runs the messages in the order they came.
    /// </summary>
    public override void ProcessMessage(CMessage aMsg, CAddress aSender)
    { // Вызываем делегат в режиме синхронизации с потоком контрола.
      if (IsBlocking())
        mControl.Invoke(new ProcessHandle(mHandle), new object[] { aMsg, aSender });
      else
        mControl.BeginInvoke(new ProcessHandle(mHandle), new object[] { aMsg, aSender });
    }

    Control mControl;
  };

  // Обработчик метода обработки вызова метода
  public class COMMethodHandler
  {
    public virtual bool ProcessMethod(CPropertyList inParameters,
                              CPropertyList outParameters,
                              CError outError)
    {
      return true;
    }
  }

  // Этот класс - обработчик сообщений, реализованный как вызов делегата.
  // Делегат вызывается синхронно.
  public class CMethodOMMethodHandler : COMMethodHandler
  {
    public CMethodOMMethodHandler(ProcessOMMethodHandle aHandle)
    {
      mHandle = aHandle;
    }

    // Вызываем делегат в синхронном режиме.
    public override bool ProcessMethod(CPropertyList inParameters,
                              CPropertyList outParameters,
                              CError outError)
    {
      return mHandle(inParameters, outParameters, outError);
    }

    protected ProcessOMMethodHandle mHandle;
  };

  // Этот класс - обработчик сообщений, реализованный как вызов делегата.
  // Делегат вызывается в режиме синхронизации с потоком контрола.
  public class CControlOMMethodHandler : CMethodOMMethodHandler
  {
    public CControlOMMethodHandler(ProcessOMMethodHandle aHandle,
                              Control aControl)
      : base(aHandle)
    {
      mControl = aControl;
    }

    // Вызываем делегат в режиме синхронизации с потоком контрола.
    public override bool ProcessMethod(CPropertyList inParameters,
                              CPropertyList outParameters,
                              CError outError)
    {
      // Control.Invoke's return value is dropped here, so the outcome is read from outError and
      // not from the delegate's bool.
      mControl.Invoke(new ProcessOMMethodHandle(mHandle), new object[] { inParameters, outParameters, outError });
      return outError.Ok();
    }

    Control mControl;
  };

  /// <summary>
  /// Maps each full message type to a table of handlers keyed by handler ID; all of it is guarded
  /// by locking mHandlers.
  /// </summary>
  class CMessageProcessor
  { // Этот класс - контроллер процедур обработки сообщений.
    // Он мотает обработчики всех типов сообщений, отсылает сообщения обработчикам,
    // определяет, когда нужно отослать обработчик в отдельном потоке.
    public void IncProcCounter()
    { // Как только в обработке оказывается хотя бы
      // один обработчик сообщения - объявляем состояние "Active".
      lock (mHandlers)
      {
        mProcessorsNum++;
        mNotActiveEvent.Reset();
        CMatrixSubsystem.Trace("+++ +++ NUMBER OF PROCESSING HANDLERS=" +
                            mProcessorsNum.ToString());

      }
    }

    public void DecProcCounter()
    { // Как только закончится обработка всех сообщений - объявляем
      // состояние "Not active".
      lock (mHandlers)
      {
        // The zero check keeps an extra decrement from taking the count below zero.
        if (mProcessorsNum == 0)
          return;

        mProcessorsNum--;
        if (mProcessorsNum == 0)
          mNotActiveEvent.Set();
        CMatrixSubsystem.Trace("--- --- NUMBER OF PROCESSING HANDLERS=" +
                            mProcessorsNum.ToString());
      }
    }

    /// <summary>
    /// Waits at most 5 seconds; it returns even if handlers are still running, and the result is
    /// not reported.
    /// </summary>
    public void Wait()
    { // Ожидаем окончания обработки всех обработчиков.
      mNotActiveEvent.WaitOne(5000, true);
    }

    public void Register(CMessage aMsg, // Регистрируем обработчик
                         CMessageHandler aHandler)
    {
      lock (mHandlers)
      {
        Hashtable ht;
        string sType = aMsg.GetFullType();
        if (!mHandlers.Contains(sType))
        { // Если такого типа сообщения еще не регистрировалось,
          // создаем новый массив.
          ht = new Hashtable();
          mHandlers.Add(sType, ht);
        }
        else
        { // Если такой тип сообщения уже определен,
          // выбираем существующий массив.
          ht = (Hashtable)mHandlers[sType];
        }

        // Hashtable.Add throws if the same handler object is registered twice for one type.
        ht.Add(aHandler.ID, aHandler);
        CMatrixSubsystem.Trace("___####+++ Register, NUMBER OF HANDLERS=" + ht.Count);
      }
    }

    /// <summary>
    /// Stops at the first type that holds the ID, so a handler registered for several types loses
    /// only one registration per call.
    /// </summary>
    public void Unregister(Guid aID)
    { // Удалить регистрацию обработчика
      lock (mHandlers)
      {
        // Перебираем все типы регистрации
        IDictionaryEnumerator e = mHandlers.GetEnumerator();
        while (e.MoveNext())
        {
          Hashtable ht = (Hashtable)e.Value;
          if (ht.Contains(aID))
          {
            ht.Remove(aID);
            CMatrixSubsystem.Trace("___####--- Unregister, NUMBER OF HANDLERS=" + ht.Count);

            return;
          }
        }
      }
    }

    /// <summary>
    /// Returns false only when no handler is registered for the type; true does not mean that any
    /// handler succeeded.
    /// </summary>
    public bool ProcessMessage(CMessage aMsg, CAddress aSender)
    { // Вызвать все заименованные в регистрации обработчики.
      lock (mHandlers)
      {

        if (!mHandlers.Contains(aMsg.GetFullType()))
          return false;

        IDictionaryEnumerator e = ((Hashtable)mHandlers[aMsg.GetFullType()]).GetEnumerator();
        // The walk goes over the table as it is now: a copy takes its place, so a handler that
        // subscribes or unsubscribes while it runs changes the copy and not the table walked.
        mHandlers[aMsg.GetFullType()] = ((Hashtable)mHandlers[aMsg.GetFullType()]).Clone();
        int n = 0;
        while (e.MoveNext())
        {
          // The counter goes up before dispatch, so Wait cannot see zero between the start of a
          // handler and its end.
          IncProcCounter();
          CMessageHandler h = (CMessageHandler)e.Value;
          if (h.IsBlocking())
          { // Обработчик вызывается, как блокирующий. Создаем поток.
            Thread Th;
            CHandlerThread k = new CHandlerThread(this, h, aMsg, aSender);

            Th = new Thread(new ThreadStart(k.Execute));
            Th.Start();
          }
          else
          { // Обработчик вызывается без блокировок. Вызываем его непосредственно.
            // Runs while the lock is held: the handler must not wait on another thread that needs
            // this processor's lock.
            // A handler that throws is traced; the count still goes down and the other handlers
            // still get the message.
            try
            {
              h.ProcessMessage(aMsg, aSender);
            }
            catch (Exception E)
            {
              CMatrixSubsystem.Trace("!!! Exception: " + E.ToString());
            }
            DecProcCounter();
          }

          // The stop flag is checked only after every 100 handlers, so the checks do not slow
          // short handler lists.
          if (++n % 100 == 0 && StopEvent.WaitOne(0, true))
            break;
        }
      }

      return true;
    }

    /// <summary>
    /// The sender is an empty address: empty host and session, port 0.
    /// </summary>
    public bool SendEvent(CMessage aMsg)
    { // Отправить тестовое событие (сообщение не отправляется на "вход" системы)
      return ProcessMessage(aMsg, new CAddress());
    }

    Hashtable mHandlers = new Hashtable();

    int mProcessorsNum = 0;

    /// <summary>
    /// Starts set because no handler is running yet.
    /// </summary>
    ManualResetEvent mNotActiveEvent = new ManualResetEvent(true);
    public ManualResetEvent StopEvent = new ManualResetEvent(false); // Признак закрытия

    class CHandlerThread
    { // Вызов обработчика происходит в отдельном потоке, а не в потоке
      // вызывающей подсистемы.
      CMessageHandler mHandler;
      CMessage mMessage;
      CAddress mSender;
      CMessageProcessor mProcessor;

      public CHandlerThread(CMessageProcessor aProcessor,
                            CMessageHandler aHandler, CMessage aMsg, CAddress aSender)
      {
        mProcessor = aProcessor;
        mHandler = aHandler;
        mMessage = aMsg;
        mSender = aSender;
      }

      /// <summary>
      /// A handler thread that starts after StopEvent was set skips the handler, but still
      /// decrements so the count stays balanced.
      /// So does one whose handler throws: it is traced and does not end the process.
      /// </summary>
      public void Execute()
      {
        try
        {
          if (!mProcessor.StopEvent.WaitOne(0, true))
            mHandler.ProcessMessage(mMessage, mSender);
        }
        catch (Exception E)
        {
          CMatrixSubsystem.Trace("!!! Exception: " + E.ToString());
        }

        mProcessor.DecProcCounter();
      }
    };
  };
};
