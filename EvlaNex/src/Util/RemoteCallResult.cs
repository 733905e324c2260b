using Newtonsoft.Json;

namespace _1TouchUtil
{
    public enum RemoteCallResultCode
    {
        OK,
        FAILURE_LOCAL,
        TokenError,
        InstallRequired,
        InvalidSession,
        Unauthorized,
        ApplicationError,
        ServerError,
        ServerCommunicationError
    }

    /// <summary>
    /// The outcome of a local step or of a call to the service, whose JSON answers carry the same
    /// member names.
    /// </summary>
    public class RemoteCallResult
    {
        public bool Success
        {
            get { return ResultCode == RemoteCallResultCode.OK; }
        }
        public RemoteCallResultCode ResultCode { get; set; }
        public string ErrorMessage { get; set; }
        public string ConfigurationXml { get; set; }
        public string SessionId { get; set; }
        public string Token { get; set; }

        public void SetSuccess()
        {
            ResultCode = RemoteCallResultCode.OK;
            ErrorMessage = "";
        }

        public void SetLocalError(string message)
        {
            ResultCode = RemoteCallResultCode.FAILURE_LOCAL;
            ErrorMessage = message;
        }

        /// <summary>
        /// An empty error text leaves the result as it is.
        /// </summary>
        public void SetErrorIf(string errorText, RemoteCallResultCode code)
        {
            if (!string.IsNullOrEmpty(errorText))
            {
                ResultCode = code;
                ErrorMessage = errorText;
            }
        }

        public static RemoteCallResult FromJson(string json)
        {
            return JsonConvert.DeserializeObject<RemoteCallResult>(json);
        }
    }
}
