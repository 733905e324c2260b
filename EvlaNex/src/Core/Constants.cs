using System;
using System.Configuration;
using System.IO;

namespace EvlaNex.Core
{
    /// <summary>
    /// A coded choice, such as a file type, whose Code is what the configuration stores.
    /// </summary>
    public class CodeItem
    {
        public string Code { get; set; }
    }

    public static class Constants
    {
        /// <summary>
        /// The page's file type values are 0 for plain files and this code for KWApex spool files.
        /// </summary>
        public static readonly CodeItem FILE_TYPE_KWAPEX = new CodeItem { Code = "1" };

        // KWApexSetting.FileType values; the service's tracking pages use the same names (ctype).
        public const string FILE_TYPE_CLAIM = "Claims";
        public const string FILE_TYPE_STATEMENT = "Statements";

        public const string CLAIM_MARKER_POSITION_BEGINNING = "B";
        public const string CLAIM_MARKER_POSITION_END = "E";

        public static readonly string DIRECTORY_PATH_APEX_MY_DOCUMENTS = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OneTouch");
        public static readonly string FILE_PATH_APEX_CONFIG_XML_MY_DOCUMENTS = Path.Combine(DIRECTORY_PATH_APEX_MY_DOCUMENTS, "OneTouchConfig.xml");
        public static readonly string BACKUP_DIRECTORY = Path.Combine(DIRECTORY_PATH_APEX_MY_DOCUMENTS, "Backup");

        public const string UPDATER_EXE = "OneTouchUpdater.exe";

        /// <summary>
        /// The service's address, from the appSettings value OneTouchServiceUrl (the program's
        /// App.config), ending with a slash.
        /// </summary>
        public static readonly string ONETOUCH_SERVICE_URL = ConfigurationManager.AppSettings["OneTouchServiceUrl"];
        public static readonly string ONETOUCH_API_URL = ONETOUCH_SERVICE_URL + "api/";
        public static readonly string ONETOUCH_LOGIN_URL = ONETOUCH_SERVICE_URL + "login";
        public static readonly string LATEST_VERSION_URL = ONETOUCH_SERVICE_URL + "latestversion.xml";
        public const string ONETOUCH_CLAIM_URL_PATH_ONLY = "/track/claims";
        public const string ONETOUCH_STATEMENT_URL_PATH_ONLY = "/track/statements";
    }
}
