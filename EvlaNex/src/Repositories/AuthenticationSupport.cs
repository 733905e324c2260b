using System;
using _1TouchUtil;

namespace EvlaNex.Repositories
{
    public static class AuthenticationSupport
    {
        /// <summary>
        /// Asks the service for the account's token. Bad credentials give Unauthorized with the
        /// service's message; a failed call gives ServerCommunicationError.
        /// </summary>
        public static RemoteCallResult GetToken(string username, string password)
        {
            try
            {
                return RemoteCallResult.FromJson(new OneTouchAPI.OneTouchAPI().GetToken(username, password));
            }
            catch (Exception)
            {
                var result = new RemoteCallResult();
                result.ResultCode = RemoteCallResultCode.ServerCommunicationError;
                result.ErrorMessage = "Error contacting server.";
                return result;
            }
        }
    }
}
