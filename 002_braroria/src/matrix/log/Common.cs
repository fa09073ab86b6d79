/*
 * Declares log severities numbered from 0 upward and a callback that receives a record count and a
 * record.
 */
namespace braroria.matrix.log
{
	public enum TSeverities     {LOG_INFO  = 0, // log service
		                         LOG_SUCCESS,
		                         LOG_WARNING,
		                         LOG_ERROR};
	public delegate void EventNotification(long aRecordsNumber, braroria.pl.CPropertyList aRecord);
}
