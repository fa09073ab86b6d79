using System;
using System.Collections;
using System.Windows.Forms;
using braroria.pl;

namespace braroria.matrix
{
	/// <summary>
	/// Component description: a "void" root with the fixed fields below as children.
	/// </summary>
	public class CPlComponentDesc : CPropertyList
	{ // Pl-структура - описание компонента системы.
		public CPlComponentDesc(string aName): base("void", aName)
		{ // Создание описания с нуля
			// FldState is not created here, so State reads a detached node unless a sender adds
			// it.
			AddProperty("string", FldSessionID);
			AddProperty("string", FldType);
			AddProperty("string", FldName);
			AddProperty("long", FldRank);
			AddProperty("long", FldRunType);
			AddProperty("date", FldStartTime);
      AddProperty("long", FldPort);
      AddProperty("string", FldHostName);
      AddProperty("branch", FldParameters);
		}

    /// <summary>
    /// Wraps an existing tree by reference; the properties read from and change the shared
    /// children.
    /// </summary>
    public CPlComponentDesc(CPropertyList aPl)
      : base(aPl)
    { // Создание как множества ссылок на данные структуры
    }

    // Имена полей данных
    // Идентификатор сессии
    public const string FldSessionID  = "SessionID";
    // тип зарегистрированного сообщения
    public const string FldType       = "Type";
    // имя зарегистрированного сообщения
    public const string FldName       = "Name";
    // рэнк сессии (индекс сессии в пуле)
    public const string FldRank       = "Rank";
    // Класс(категория) сессии
    public const string FldRunType    = "RunType";
    // Время запуска приложения
    public const string FldStartTime  = "StartTime";
    // состояние сессии
    public const string FldState  = "State";
    // Номер порта процесса
    public const string FldPort = "Port";
    // Имя хоста процесса
    public const string FldHostName = "HostName";
    // Здесь хранятся дополнительные свойства
    public const string FldParameters = "Parameters";

    public Guid SessionID
    {
      get
      {
        // Yields Guid.Empty when the field is missing or does not parse as a GUID.
        return GetGuidValue(FldSessionID);
      }
    }

    public string Type
    {
      get
      {
        return FindPropertyV(FldType).DC.GetStringValue();
      }
    }

    public string Name
    {
      get
      {
        return FindPropertyV(FldName).DC.GetStringValue();
      }
    }

    public int Rank
    {
      get
      {
        return FindPropertyV(FldRank).DC.GetLongValue();
      }
    }

    public int RunType
    {
      get
      {
        return FindPropertyV(FldRunType).DC.GetLongValue();
      }
    }

    public DateTime StartTime
    {
      get
      {
        return FindPropertyV(FldStartTime).DC.GetDateTimeValue();
      }
    }

    public int State
    {
      get
      {
        return FindPropertyV(FldState).DC.GetLongValue();
      }
    }

    public int Port
    {
      get
      {
        return FindPropertyV(FldPort).DC.GetLongValue();
      }
    }

    public string HostName
    {
      get
      {
        return FindPropertyV(FldHostName).DC.GetStringValue();
      }
    }

    public CPropertyList Parameters
    {
      get
      {
        return FindPropertyV(FldParameters);
      }
    }

    #region Системные параметры
    // Системные параметры имеют имена, начинающиеся на "_sys"

    // Тип запущенного процесса (поступает в свойства ответа сессии)
    public const string SYS_DESC_PARAM_SubType = "_sys_SubType";

    // Для компонентов, находящихся у сервера - посылается хост и порт
    // проецирования на локальную машину
    public const string SYS_DESC_PARAM_ConnectedTo = "_sys_ConnectedTo";
    public const string SYS_DESC_PARAM_AppPath = "_sys_AppPath";

    // Видимый (интегрированный с гуем) процесс сообщает свою видимую структуру
    // под этим именем.
    public const string SYS_DESC_PARAM_RunTimeInfo = "_sys_RunTimeInfo";

    // Поля результата операции "GetVersionInfo"
    public const string SYS_VER_PARAM_Comments = "Comments";
    public const string SYS_VER_PARAM_CompanyName = "CompanyName";
    public const string SYS_VER_PARAM_FileDescription = "FileDescription";
    public const string SYS_VER_PARAM_FileVersion = "FileVersion";
    public const string SYS_VER_PARAM_InternalName = "InternalName";
    public const string SYS_VER_PARAM_LegalCopyright = "LegalCopyright";
    public const string SYS_VER_PARAM_LegalTrademarks = "LegalTrademarks";
    public const string SYS_VER_PARAM_OriginalFilename = "OriginalFilename";
    public const string SYS_VER_PARAM_PrivateBuild = "PrivateBuild";
    public const string SYS_VER_PARAM_ProductName = "ProductName";
    public const string SYS_VER_PARAM_ProductVersion = "ProductVersion";
    public const string SYS_VER_PARAM_SpecialBuild = "SpecialBuild";
    #endregion
	};

	/// <summary>
	/// New events carry an empty description under Root as "Desc"; the ComponentDesc getter reads
	/// it back.
	/// </summary>
	public class CEventComponent : CEventMessage
	{ // Сообщение - событие, обобщающее действия с сессиями приложений.
    public CEventComponent(string aEventType)
      : base(aEventType)
    {
      Root.AddProperty(new CPlComponentDesc("Desc"));
    }

    public CEventComponent(CMessage aMsg)
      : base(aMsg)
    {
    }

    public CPlComponentDesc ComponentDesc
    { // Структура описания вошедшего в систему приложения
      get
      {
        // If "Desc" is absent, this wraps a detached empty node instead of returning null.
        return new CPlComponentDesc(Root.FindPropertyV("Desc"));
      }
    }
	};

  public class SysEvent
  {
    // Перечисление
    public const string EventSysInfoChanged =       "CEventSysInfoChanged";
    public const string EventPointConnectionLost =  "CEventPointConnectionLost";
    // Компонент подключился к точке, ранее не зарегистрированной.
    public const string EventFirstComponentRegistered = "CEventFirstComponentRegistered";
    // Отключился последний компонент из точки регистрации
    public const string EventLastComponentUnregistered = "CEventLastComponentUnregistered";
    // Отключился обычный компонент
    public const string EventComponentUnregistered = "CEventComponentUnregistered";
    // Изменилось состояние сессии
    public const string EventComponentStateChanged = "CEventComponentStateChanged";
    // Зарегисрирован первый подписчик на событие
    public const string EventFirstMessageSubscriptionRegistered = "CEventFirstMessageSubscriptionRegistered";
    // Отписался последний подписчик событий
    public const string EventLastMessageSubscriptionUnregistered = "CEventLastMessageSubscriptionUnregistered";
    // Пришел ответ на команду
    public const string EventMethodCallResult = "CEventMethodCallResult";
    // Соединились с сервером
    public const string EventConnected = "CEventConnected";
    // Прервалась связь с сервером
    public const string EventDisconnected = "CEventDisconnected";
    // Пришло подтверждение перерегистрации (регистрации на новом сервере)
    public const string EventRefreshResponse = "CEventRefreshResponse";
  };

  public class SysComponentStateNames
  { // Имена состояний компонента
    public const string Error = "Error";
    public const string Stopped = "Stopped";
    public const string Started = "Connected";
    public const string Idle = "Idle";
    public const string Initialized = "Initialized";
    public const string Unknown = "Unknown";

    /// <summary>
    /// Any value outside the enum gives "Unknown". STATE_STARTED maps to the text "Connected".
    /// </summary>
    public static String Find(TComponentState aState)
    { // Выдать имя состояния
      switch (aState)
      {
      case TComponentState.STATE_ERROR:
        return Error;
      case TComponentState.STATE_STOPPED:
        return Stopped;
      case TComponentState.STATE_STARTED:
        return Started;
      case TComponentState.STATE_IDLE:
        return Idle;
      case TComponentState.STATE_INITIALIZED:
        return Initialized;
      default:
        return Unknown;
      }
    }

    /// <summary>
    /// The cast does not check the range, so out-of-range integers fall through to "Unknown".
    /// </summary>
    public static String Find(int aState)
    { // Выдать имя состояния
      return Find((TComponentState)aState);
    }
  };

  public class CEventFirstComponentRegistered : CEventComponent
  { // Подключился первый в точке компонент. Состав событий для указанной точки - пуст
    public CEventFirstComponentRegistered()
      : base(SysEvent.EventFirstComponentRegistered)
    {
    }

    public CEventFirstComponentRegistered(CMessage aMsg)
      : base(aMsg)
    {
    }
  }

  public class CEventLastComponentUnregistered : CEventComponent
  { // Отключился последний компонент в точке. Состав событий на указанной точке - пуст.
    public CEventLastComponentUnregistered()
      : base(SysEvent.EventLastComponentUnregistered)
    {
    }

    public CEventLastComponentUnregistered(CMessage aMsg)
      : base(aMsg)
    {
    }
  }

  public class CEventComponentUnregistered : CEventComponent
  { // Отключился компонент (НЕ последний в точке).
    public CEventComponentUnregistered()
      : base(SysEvent.EventComponentUnregistered)
    {
    }

    public CEventComponentUnregistered(CMessage aMsg)
      : base(aMsg)
    {
    }
  }

  /// <summary>
  /// Creates OldState and NewState as empty "long" fields; the sender fills them.
  /// </summary>
  public class CEventComponentComponentStateChanged : CEventComponent
  { // Изменилось состояние компонента. Входное событие.
    public CEventComponentComponentStateChanged()
      : base(SysEvent.EventComponentStateChanged)
    { // Предыдущее состояние
      Root.AddProperty("long", "OldState");
      // Новое состояние
      Root.AddProperty("long", "NewState");
    }

    public CEventComponentComponentStateChanged(CMessage aMsg)
      : base(aMsg)
    {
    }

    public int OldState
    {
      get
      {
        return Root.FindPropertyV("OldState").DC.GetLongValue();
      }
    }

    public int NewState
    {
      get
      {
        return Root.FindPropertyV("NewState").DC.GetLongValue();
      }
    }
  };

  /// <summary>
  /// Key fields: application, message category and message type.
  /// </summary>
  public class CPlSubscriptionKey : CPropertyList
  { // Структура описания ключа в таблице подписки
    public CPlSubscriptionKey(string aName)
      : base("void", aName)
    {
      AddProperty("string", FldApplication);
      AddProperty("string", FldMessageCategory);
      AddProperty("string", FldMessageType);
    }

    public CPlSubscriptionKey(CPropertyList aPl)
      : base(aPl)
    {
    }

    // Префикс имени приложения
    public const string FldApplication = "Application";
    // Категория сообщения
    public const string FldMessageCategory = "MessageCategory";
    // Тип сообщения
    public const string FldMessageType = "MessageType";

    public string Application
    {
      get
      {
        return FindPropertyV(FldApplication).DC.GetStringValue();
      }
    }

    public string MessageCategory
    {
      get
      {
        return FindPropertyV(FldMessageCategory).DC.GetStringValue();
      }
    }

    public string MessageType
    {
      get
      {
        return FindPropertyV(FldMessageType).DC.GetStringValue();
      }
    }
  };

  /// <summary>
  /// Built from scratch, the key is added under FldSubscriptionKey, whatever name the key node
  /// itself gets.
  /// </summary>
  public class CPlSubscriptionDesc : CPropertyList
  { // Структура Пл, в которой сообщается подписка на события
    public CPlSubscriptionDesc(string aName)
      : base("void", aName)
    {
      AddProperty(new CPlSubscriptionKey(FldSubscriptionKey));
      AddProperty("string", FldHostName);
      AddProperty("long", FldPort);
      AddProperty("string", FldSessionID);
    }

    public CPlSubscriptionDesc(CPropertyList aPl)
      : base(aPl)
    {
    }

    // Структура описания ключа в таблице подписки
    public const string FldSubscriptionKey = "SubscriptionKey";
    // Хост, в котором находится подписчик
    public const string FldHostName = "HostName";
    // Порт процесса,в котором подписка зарегистрирована
    public const string FldPort = "Port";
    // Идентификатор сессии зарегистрированного подписчика
    // ("адрес электронной почты" подписчика)
    public const string FldSessionID = "SessionID";

    public CPlSubscriptionKey SubscriptionKey
    {
      get
      {
        return new CPlSubscriptionKey(FindPropertyV(FldSubscriptionKey));
      }
    }

    public string HostName
    {
      get
      {
        return FindPropertyV(FldHostName).DC.GetStringValue();
      }
    }

    public int Port
    {
      get
      {
        return FindPropertyV(FldPort).DC.GetLongValue();
      }
    }

    public string SessionID
    {
      get
      {
        return FindPropertyV(FldSessionID).DC.GetStringValue();
      }
    }
  };

  /// <summary>
  /// Creates empty Components and Messages branches under the given name.
  /// </summary>
  public class CPlSystemInfo : CPropertyList
  { // Пл-структура, описывающая состояние систем (того маршрутизатора, на
		// котором вызывается)
    // и его входы (компоненты) и методы (сообщения и посылатели)
    public CPlSystemInfo(string aName)
      : base("void", aName)
    {
      AddBranch(FldComponents);
      AddBranch(FldMessages);
    }

		public CPlSystemInfo(CPropertyList aPl)
      : base(aPl)
    { // Вернуть структуру данных, находящихся в этом Пл-объекте
		}

    // Поля системной информации
    // Зарегистрированные компоненты процесса
		public const string FldComponents   = "Components";
    // Зарегисрированные подписки процесса
    public const string FldMessages = "Messages";

		public CPropertyList Components
		{
			get
			{
				return FindPropertyV(FldComponents);
			}
		}

		public CPropertyList Messages
		{
			get
			{
				return FindPropertyV(FldMessages);
			}
		}

    /// <summary>
    /// Linear scan comparing the string value of one field; returns the first match in sorted key
    /// order, or null.
    /// </summary>
    public CPlComponentDesc FindComponent(string aFldName, string aFldValue)
    { // Найти компонент с указанным полем aFldName компонента, имеющмм значение aFldValue
      IDictionaryEnumerator ie = Components.GetEnum();
      while (ie.MoveNext())
      {
        CPlComponentDesc Comp = new CPlComponentDesc((CPropertyList)ie.Value);
        if (Comp.FindPropertyV(aFldName).DC.GetStringValue() == aFldValue)
          return Comp;
      }

      return null;
    }

    public CPlComponentDesc FindComponent(string aComponentName)
    { // Найти компонент по его имени
      return FindComponent(CPlComponentDesc.FldName, aComponentName);
    }

    public CPlComponentDesc FindComponent(Guid aSessionID)
    { // Найти компонент по его идентификатору
      // Components store the session ID as a string, so the GUID is turned into the form
      // Functions.ToCppString produces before comparing.
      return FindComponent(CPlComponentDesc.FldSessionID, Functions.ToCppString(aSessionID));
    }
	};

  public class CEventSysInfo : CEventMessage
  {
    public CEventSysInfo()
      : base(SysEvent.EventSysInfoChanged)
    {
      Root.AddProperty(new CPlSystemInfo("SysInfo"));
    }

    public CEventSysInfo(CMessage aMsg)
      : base(aMsg)
    {
    }

    public CPlSystemInfo SysInfo
    {
      get
      {
        return new CPlSystemInfo(Root.FindPropertyV("SysInfo"));
      }
    }
  }

  /// <summary>
  /// Both constructors give category "_cat_C#_message_event", which handlers for this event must
  /// register with.
  /// </summary>
  public class CEventConnected : CEventMessage
  { // Объявление, что процесс создал связь с сервером процессов.
    // Например, сервер виден процессу как интегрированный.
    // Это событие не распространяется на другие процессы.
    public CEventConnected()
      : base(SysEvent.EventConnected)
    {
    }

    public CEventConnected(CMessage aMsg)
      : base(aMsg)
    {
    }
  }

  public class CEventDisconnected : CEventMessage
  { // Объявление, что процесс потерял связь с сервером процессов.
    // Это событие не распространяется на другие процессы.
    public CEventDisconnected()
      : base(SysEvent.EventDisconnected)
    {
    }

    public CEventDisconnected(CMessage aMsg)
      : base(aMsg)
    {
    }
  }
};
