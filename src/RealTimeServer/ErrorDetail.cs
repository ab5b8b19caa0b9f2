/*
 * Carries the outcome of a call through a ref parameter: a success flag and an error message.
 */
namespace RealTimeServer
{
    public class ErrorDetail
    {
        bool _bIsSuccess;
        string _strErrorMessage;

        /// <summary>
        /// Starts as success with no message; failing methods set both properties.
        /// </summary>
        public ErrorDetail()
        {
            this.bIsSuccess = true;
            this.strErrorMessage = null;
        }
        public bool bIsSuccess
        {
            get
            {
                return _bIsSuccess;
            }

            set { _bIsSuccess = value; }
        }

        public string strErrorMessage
        {
            get
            {
                return _strErrorMessage;
            }

            set { _strErrorMessage = value; }
        }
    }
}
