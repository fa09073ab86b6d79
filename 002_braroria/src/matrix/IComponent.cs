/*
 * Declares delegate signatures for message, object-method and progress callbacks, along with enums
 * for component state, priority and run type.
 */
namespace braroria.matrix
{
	public delegate void EventHandler();

	// Обработчик входящего сообщения
	public delegate void ProcessHandle(CMessage aMsg, CAddress aSender);

	// Обработчик вызова метода объекта
	public delegate bool ProcessOMMethodHandle(braroria.pl.CPropertyList inParameters, braroria.pl.CPropertyList outParameters, CError outError);

	// Уведомление о ходе выполнения запроса
	public delegate void RefreshResponseHandler(int aTotal, int aExecuted, string aMessage);

	public enum TComponentState
    {
        STATE_ERROR = -1,
        STATE_STOPPED = 0,
        STATE_STARTED = 1,
        STATE_IDLE = 2,
        /// <summary>
        /// STATE_INITIALIZED is 222, set apart from the sequential values -1 to 2.
        /// </summary>
        STATE_INITIALIZED = 222
    };

	public enum TPriority
	{
		PRIORITY_LOWEST       = 0,
		/// <summary>
		/// The three middle priorities are the adjacent values 127, 128 and 129, centred in the 0
		/// to 255 range.
		/// </summary>
		PRIORITY_BELOW_NORMAL = 127,
		PRIORITY_NORMAL       = 128,
		PRIORITY_ABOVE_NORMAL = 129,
		PRIORITY_HIGHEST      = 255
	}; // CComponent priority

	public enum TComponentRunType
	{
		RUN_TYPE_MULTI=0,
		RUN_TYPE_SINGLE=1
	};

} // end of namespace
