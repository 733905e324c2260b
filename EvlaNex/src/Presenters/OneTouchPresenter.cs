/*
 * Drives the main one-touch page. It stores a loaded configuration and client list on the
 * IOneTouch page, picks the current client from the default account, and builds login and tracking
 * URLs that carry a session id. FireAction sends claims or statements for the current client's
 * account and deletes the processed files only after a successful send. It then opens the browser
 * on a URL supplied by the caller. File, remote and browser work is delegated to FileAccess,
 * DataAccess and SendFunctions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvlaNex.Containers;
using EvlaNex.Core;
using EvlaNex.Repositories;
using EvlaNex.Views;
using _1TouchUtil;
using System.Web;
using FileAccess = EvlaNex.Repositories.FileAccess;

namespace EvlaNex.Presenters {
    public class OneTouchPresenter {
        /// <summary>
        /// Holds the configuration, client list and current client that the other methods read.
        /// </summary>
        private IOneTouch _page;

        public OneTouchPresenter(IOneTouch page) {
            _page = page;
        }

        /// <summary>
        /// Both values are set before SetCurrentClient, which needs them to match the default
        /// account to a client.
        /// </summary>
        public void LoadConfiguration(ClientConfiguration configuration, List<ApexClient> clients) {
            _page.Configuration = configuration;
            _page.Clients = clients;
            SetCurrentClient();
        }

        // returns false if the configuration did not save successfully
        public bool SaveConfiguration(ClientConfiguration configuration, out List<string> invalidAccounts, out List<string> otherErrors) {
            // Save it to file since we always have the one they are working with
            FileAccess.SaveConfigurationToXMLFile(configuration, Constants.FILE_PATH_APEX_CONFIG_XML_MY_DOCUMENTS);
            // Upload changes all the way back to Apex...
            return DataAccess.UploadConfigXML(configuration.Accounts, out invalidAccounts, out otherErrors);
        }

        /// <summary>
        /// Takes the first account flagged default and the client whose ClientID equals its UserId;
        /// SingleOrDefault throws on duplicate ClientIDs. Without a default account or client list,
        /// CurrentClient keeps its previous value, and with no matching client it becomes null.
        /// </summary>
        public void SetCurrentClient() {
            if (_page.Configuration != null && _page.Configuration.Accounts != null) {
                var defaultAccount = _page.Configuration.Accounts.Where(x => x.IsDefault).FirstOrDefault();
                if (defaultAccount != null && _page.Clients != null) {
                    _page.CurrentClient = _page.Clients.Where(x => x.ClientID == defaultAccount.UserId).SingleOrDefault();
                }
            }
        }

        /// <summary>
        /// Returns an empty string, not null, when no alternative browser path is configured.
        /// </summary>
        public string GetBrowserExePath() {
            var browserPath = "";
            if (_page.Configuration != null && _page.Configuration.General != null && !Common.IsNullOrEmpty(_page.Configuration.General.AlternativeBrowserPath)) {
                browserPath = _page.Configuration.General.AlternativeBrowserPath;
            }
            return browserPath;
        }

        public string GetLoginUrl(string loginSessionId) {
            UriBuilder loginUrl = new UriBuilder(Constants.ONETOUCH_LOGIN_URL);
            if (loginUrl.Port == 443) {
                //this is a known quantity in the UrlBuilder builder class.  if its not -1 then a default port of 80 is added while if we want a default port reference of 443 which we do then we need to have -1 in here
                loginUrl.Port = -1;
            }
            // Parsing the existing query keeps any parameters already in the constant URL.
            // sessionId replaces a parameter of the same name and is URL-encoded when the
            // collection is turned back into a string.
            var queryString = System.Web.HttpUtility.ParseQueryString(loginUrl.Query);
            queryString["sessionId"] = loginSessionId;
            loginUrl.Query = queryString.ToString();
            return loginUrl.ToString();
        }

        public string GetTrackPageUrl(string loginSessionId, bool isClaims) {
            var trackingPageUrlPath = isClaims ? Constants.ONETOUCH_CLAIM_URL_PATH_ONLY : Constants.ONETOUCH_STATEMENT_URL_PATH_ONLY;
            // Add redirect
            var cType = isClaims ? "Claims" : "Statements";
            string loginUrlWithSessionId = GetLoginUrl(loginSessionId);
            // Claims redirect to the bare claim path, while statements get the statement path plus
            // ?ctype=Statements. That whole string is then encoded as the redir value on the
            // session login URL.
            string urlPathAndTypeToRedirectTo = isClaims ? Constants.ONETOUCH_CLAIM_URL_PATH_ONLY : string.Format("{0}?ctype={1}", trackingPageUrlPath, cType);
            UriBuilder relLoginUrl = new UriBuilder(loginUrlWithSessionId);
            var queryString = System.Web.HttpUtility.ParseQueryString(relLoginUrl.Query);
            queryString["redir"] = urlPathAndTypeToRedirectTo;
            relLoginUrl.Query = queryString.ToString();
            return relLoginUrl.ToString();
        }

        /// <summary>
        /// Takes the first match instead of throwing on duplicate UserIds; CurrentClient and
        /// Accounts must be non-null.
        /// </summary>
        public Account GetSelectedAccount() {
            return _page.Configuration.Accounts.Where(x => x.UserId == _page.CurrentClient.ClientID).FirstOrDefault();
        }

        public RemoteCallResult FireAction(OneTouchAction action, string browserExePath, Func<GetUrlResult> getLoginUrl) {
            RemoteCallResult result = new RemoteCallResult();
            result.SetLocalError("Browser launch failed");

            // Get our common account settings
            var selectedAccount = GetSelectedAccount();
            // Stays true for any action other than the two send actions, so such an action goes
            // straight to opening the browser.
            var sendResult = true;

            if (action == OneTouchAction.SEND_CLAIMS) {
                // Send requested claims
                result = SendFunctions.SendClaims(_page.Configuration, selectedAccount);

                // If sending was successful, now delete
                DeleteFiles(result, selectedAccount.FileLocation, true, selectedAccount);
                // Read only after DeleteFiles has had the chance to mark this same result as a
                // local failure.
                sendResult = result.Success;

            } else if (action == OneTouchAction.SEND_STATEMENTS) {
                // Send requested statements
                result = SendFunctions.SendStatements(_page.Configuration, selectedAccount);

                // Now delete
                DeleteFiles(result, selectedAccount.SFileLocation, false, selectedAccount);
                sendResult = result.Success;

            }

            // if the send operation was successful then we open the tracking page..
            if (sendResult) {
                // The URL callback runs only after a successful send or a non-send action. The
                // browser result, or the URL failure, becomes the returned result.
                var url = getLoginUrl();
                if (url.Result.Success) {
                    result = OpenBrowser(browserExePath, url.Url);
                } else {
                    result = url.Result;
                }
            }
            return result;
        }

        /// <summary>
        /// Skips deletion when sending failed. Otherwise it lists the files in location through
        /// FileAccess and deletes them, passing along isClaims and the account.
        /// </summary>
        private static void DeleteFiles(RemoteCallResult result, string location, bool isClaims, Account selectedAccount) {
            if (result.Success) {
                List<string> fileList = FileAccess.GetFilesToProcess(location);
                result.SetErrorIf(FileAccess.DeleteFiles(fileList, isClaims, selectedAccount), RemoteCallResultCode.FAILURE_LOCAL);
            }
        }

        public RemoteCallResult OpenBrowser(string browserExePath, string url) {
            return FileAccess.OpenBrowser(browserExePath, url);
        }

        public ClientConfiguration GetClientConfigurationFromFile(string fullFilePath) {
            return FileAccess.GetClientConfigurationFromFile(fullFilePath);
        }

        public List<ApexClient> GetClients(ClientConfiguration configuration) {
            return DataAccess.GetClientsFromConfiguration(configuration);
        }

        public RemoteCallResult CallWithSessionRefresh(Account account, Func<string, RemoteCallResult> theFunction) {
            return DataAccess.CallWithSessionRefresh(account, theFunction);
        }
    }
}
