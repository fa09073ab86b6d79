/*
 * Holds an error code and message to inherit or pass around: code 0 means success, Error sets both
 * and returns the code (1 when none is given), and ClearError resets to success.
 */
namespace braroria
{
    public class CError
    {
        public int ErrorCode = 0;
        public string ErrorMessage = "";

        public CError(){}
        
        public CError(string aErrorMessage)
        {
	        Error(aErrorMessage);
        }
        
        public CError(string aErrorMessage, int aErrorCode)
        {
	        Error(aErrorMessage, aErrorCode);
        }

        public int Error(string aErrorMessage)
        {
	        return Error(aErrorMessage, 1);
        }

        public int Error(string aErrorMessage, int aErrorCode)
        {
	        ErrorMessage = aErrorMessage;
	        ErrorCode = aErrorCode;

	        return ErrorCode;
        }

        public bool Ok()
        {
	        return ErrorCode == 0;
        }

        public void ClearError()
        {
	        Error("", 0);
        }
    }
}
