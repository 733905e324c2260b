/*
 * Connects the program to the remote service and its saved settings. It maps a saved client
 * configuration to a client list, downloads and parses the latest version record, uploads the
 * local configuration XML for every account, fetches configuration XML by user name and password,
 * and runs a caller's service call with a session id. Service outcomes are carried in
 * RemoteCallResult values or out parameters. CallWithSessionRefresh relies on UpdateSessionId and
 * GetSessionId, which exchange the account's decrypted token for a session id and store it on the
 * Account object passed in, so later calls with that object reuse it.
 */
using EvlaNex.Containers;
using EvlaNex.Core;
using EvlaNex.OneTouchAPI;
using System.Net;
using System.Security;
using System.Collections.Generic;
using System.Linq;
using _1TouchUtil;
using System;

namespace EvlaNex.Repositories
{
    public class DataAccess
    {
        #region Public Methods

        /// <summary>
        /// Returns an empty list, never null, when the configuration or its Accounts is null.
        /// Example: UserId 42 and Username "user1" give ClientName "42 | user1".
        /// </summary>
        public static List<ApexClient> GetClientsFromConfiguration(ClientConfiguration clientConfiguration)
        {
            List<ApexClient> list = new List<ApexClient>();

            if (clientConfiguration != null)
            {
                if (clientConfiguration.Accounts != null)
                {
                    list = clientConfiguration.Accounts.Select(x => new ApexClient
                    {
                        ClientID = x.UserId,
                        ClientName = $"{x.UserId} | {x.Username}",
                        UserName = x.Username
                    }).ToList();
                }
            }

            return list;
        }

        /// <summary>
        /// Fetches the record with a synchronous request and deserializes the trimmed body. A
        /// WebException fills errorMessage with its full text and, like an empty body, returns a
        /// new, empty LatestVersion. Only WebException is caught, and deserialization runs outside
        /// the try block.
        /// </summary>
        public static LatestVersion GetLatestVersion(out string errorMessage)
        {
            LatestVersion latestVersion = new LatestVersion();
            string result = "";
            errorMessage = "";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Constants.LATEST_VERSION_URL);

            try
            {
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                System.IO.Stream dataStream = response.GetResponseStream();

                if (dataStream != null)
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(dataStream))
                    {
                        result = reader.ReadToEnd();
                        result = result.Trim();
                    }
                }
            }
            catch (WebException ex)
            {
                errorMessage = ex.ToString();
            }

            if (!string.IsNullOrEmpty(result))
            {
                latestVersion = Common.DeserializeLatestVersionXML(result);
            }

            return latestVersion;
        }

        /// <summary>
        /// Returns true when nothing is uploaded, because a missing file, null accounts or empty
        /// XML all leave success at its initial true. Otherwise it calls the service once per
        /// account with the decrypted token and this machine's GUID.
        /// </summary>
        public static bool UploadConfigXML(List<Account> accounts, out List<string> invalidAccounts, out List<string> otherErrors)
        {
            bool success = true;
            invalidAccounts = new List<string>();
            otherErrors = new List<string>();

            if (System.IO.File.Exists(Constants.FILE_PATH_APEX_CONFIG_XML_MY_DOCUMENTS))
            {
                if (accounts != null)
                {
                    string xmlText = FileAccess.GetConfigXML();

                    if (!Common.IsNullOrEmpty(xmlText))
                    {
                        OneTouchAPI.OneTouchAPI api = new OneTouchAPI.OneTouchAPI();

                        foreach (var account in accounts)
                        {
                            // Each account has its own try block, so one failure is recorded and
                            // the loop goes on to the next account.
                            try
                            {
                                string token = string.Empty;
                                RemoteCallResult rcResult = null;
                                if (account.TokenInfo != null)
                                {
                                    token = account.TokenInfo.Decrypt();
                                }
                                // A missing TokenInfo or a blank token becomes a local error
                                // without calling the service, and is then classified below like a
                                // service reply.
                                if (string.IsNullOrWhiteSpace(token))
                                {
                                    rcResult = new RemoteCallResult();
                                    rcResult.SetLocalError("Token is not set");
                                }
                                else
                                {
                                    string jsonResult = api.UploadOneTouchConfigFile(account.Username, Util.GetMachineGuid().ToString(), token, account.OnetouchVersion, xmlText);

                                    rcResult = RemoteCallResult.FromJson(jsonResult);
                                }
                                // TokenError and InstallRequired put the account's UserId in
                                // invalidAccounts and keep it out of otherErrors. Any other
                                // failure is added to otherErrors as "UserId: message".
                                if (rcResult.ResultCode == RemoteCallResultCode.TokenError)
                                {
                                    invalidAccounts.Add(account.UserId);
                                }
                                else if (rcResult.ResultCode == RemoteCallResultCode.InstallRequired)
                                {
                                    invalidAccounts.Add(account.UserId);
                                }
                                else if (!rcResult.Success)
                                {
                                    otherErrors.Add($"{account.UserId}: {rcResult.ErrorMessage}");
                                }

                                // Once any account fails, success stays false, yet every remaining
                                // account is still tried.
                                success = success && rcResult.Success;
                            }
                            catch (Exception e)
                            {
                                otherErrors.Add($"{account.UserId}: {e.Message}");
                                success = false;
                            }
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Classifies the service reply by its text. Two exact messages map to TokenError and
        /// ApplicationError, a reply starting with "Error Message: " maps to ServerError, and
        /// anything else, even an empty or null reply, is OK with the text as ConfigurationXml. Any
        /// exception becomes ServerCommunicationError.
        /// </summary>
        public static RemoteCallResult GetConfigXML(string userName, string password)
        {
            RemoteCallResult result = new RemoteCallResult();
            result.SetLocalError("An internal error occurred.");

            try
            {
                OneTouchAPI.OneTouchAPI api = new OneTouchAPI.OneTouchAPI();

                string xmlText = api.GetOneTouchConfig(userName, password);

                if (xmlText == "Invalid username or password")
                {
                    result.ResultCode = RemoteCallResultCode.TokenError;
                    result.ErrorMessage = xmlText;
                }
                else if (xmlText == "Submit under secured connection (SSL) using https.")
                {
                    result.ResultCode = RemoteCallResultCode.ApplicationError;
                    result.ErrorMessage = xmlText;
                }
                else if (!string.IsNullOrWhiteSpace(xmlText) && xmlText.StartsWith("Error Message: "))
                {
                    result.ResultCode = RemoteCallResultCode.ServerError;
                    result.ErrorMessage = xmlText;
                }
                else
                {
                    result.ResultCode = RemoteCallResultCode.OK;
                    result.ConfigurationXml = xmlText;
                }
            }
            catch (Exception)
            {
                result.ResultCode = RemoteCallResultCode.ServerCommunicationError;
                result.ErrorMessage = "Error contacting server.";
            }

            return result;
        }

        /// <summary>
        /// Renews the session and retries once when SessionId is blank or the call returns
        /// InvalidSession; if renewal fails, its result is returned instead. Example: an expired id
        /// gives InvalidSession, UpdateSessionId stores a new id, and theFunction runs again; a
        /// second InvalidSession is returned as is.
        /// </summary>
        public static RemoteCallResult CallWithSessionRefresh(Account account, Func<string, RemoteCallResult> theFunction)
        {
            RemoteCallResult result = new RemoteCallResult();
            result.SetLocalError("An internal error occurred.");

            bool needToRefresh = false;

            if (string.IsNullOrWhiteSpace(account.SessionId))
            {
                needToRefresh = true;
            }
            else
            {
                result = theFunction(account.SessionId);
            }

            if (needToRefresh || result.ResultCode == RemoteCallResultCode.InvalidSession)
            {
                // With a blank SessionId this is reached without a first call, so theFunction runs
                // at most once in that case.
                result = UpdateSessionId(account);

                if (result.Success)
                {
                    // Reads SessionId again because UpdateSessionId has just replaced it on this
                    // same Account.
                    result = theFunction(account.SessionId);
                }
            }

            return result;
        }

        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// A blank decrypted token is reported as InstallRequired without contacting the service.
        /// The new id is written to account only on success, so a failed renewal keeps the old one.
        /// TokenInfo must be non-null, since it is read without a check.
        /// </summary>
        private static RemoteCallResult UpdateSessionId(Account account)
        {
            RemoteCallResult result = new RemoteCallResult();

            string token = account.TokenInfo.Decrypt();

            if (string.IsNullOrWhiteSpace(token))
            {
                result.ResultCode = RemoteCallResultCode.InstallRequired;
                result.ErrorMessage = "Authentication token has not been set.";
            }
            else
            {

                result = GetSessionId(account.Username, token, account.OnetouchVersion);

                if (result.Success)
                {
                    account.SessionId = result.SessionId;
                }
            }

            return result;
        }

        /// <summary>
        /// Authenticates with the user name, token, app version and this machine's GUID, then
        /// parses the JSON reply. Exceptions are not caught here.
        /// </summary>
        private static RemoteCallResult GetSessionId(string userName, string token, string appVersion)
        {
            OneTouchAPI.OneTouchAPI api = new OneTouchAPI.OneTouchAPI();
            string response = api.AuthenticateOneTouchApp(userName, Util.GetMachineGuid().ToString(), token, appVersion);

            return RemoteCallResult.FromJson(response);
        }
        #endregion
    }
}
