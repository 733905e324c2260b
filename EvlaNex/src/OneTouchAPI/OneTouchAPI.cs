using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using EvlaNex.Core;

namespace EvlaNex.OneTouchAPI
{
    /// <summary>
    /// Client of the remote service: plain HTTP posts to Constants.ONETOUCH_API_URL plus the method
    /// name. GetOneTouchConfig answers with the configuration XML or a plain-text failure; the
    /// other calls answer with the JSON of a RemoteCallResult.
    /// </summary>
    public class OneTouchAPI
    {
        public string GetOneTouchConfig(string userName, string password)
        {
            return Post("GetOneTouchConfig", new NameValueCollection { { "userName", userName }, { "password", password } });
        }

        public string UploadOneTouchConfigFile(string userName, string machineGuid, string token, string appVersion, string xmlText)
        {
            return Post("UploadOneTouchConfigFile", new NameValueCollection { { "userName", userName }, { "machineGuid", machineGuid }, { "token", token }, { "appVersion", appVersion }, { "xmlText", xmlText } });
        }

        public string AuthenticateOneTouchApp(string userName, string machineGuid, string token, string appVersion)
        {
            return Post("AuthenticateOneTouchApp", new NameValueCollection { { "userName", userName }, { "machineGuid", machineGuid }, { "token", token }, { "appVersion", appVersion } });
        }

        public string GetToken(string userName, string password)
        {
            return Post("GetToken", new NameValueCollection { { "userName", userName }, { "password", password } });
        }

        /// <summary>
        /// Sends one zip of claims or statements (fileType) under the session as the request body.
        /// </summary>
        public string UploadFiles(string sessionId, string fileType, string zipFilePath)
        {
            var query = string.Format("UploadFiles?sessionId={0}&fileType={1}&fileName={2}", HttpUtility.UrlEncode(sessionId), HttpUtility.UrlEncode(fileType), HttpUtility.UrlEncode(Path.GetFileName(zipFilePath)));
            using (var client = new WebClient())
            {
                return Encoding.UTF8.GetString(client.UploadData(Constants.ONETOUCH_API_URL + query, File.ReadAllBytes(zipFilePath)));
            }
        }

        private static string Post(string method, NameValueCollection values)
        {
            using (var client = new WebClient())
            {
                return Encoding.UTF8.GetString(client.UploadValues(Constants.ONETOUCH_API_URL + method, values));
            }
        }
    }
}
