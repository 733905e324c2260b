/*
 * Both kinds of file go through one private Send, which the two public methods call with the
 * account's claim or statement location, file type and kind. Send can first build a KWApex file,
 * then zips the matched files in the temp folder and uploads the zip under a session that
 * DataAccess may refresh. The zip is backed up only after the upload succeeds. Every failure,
 * thrown or reported, comes back as a RemoteCallResult rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvlaNex.Containers;
using EvlaNex.Repositories;
using _1TouchUtil;
using FileAccess = EvlaNex.Repositories.FileAccess;

namespace EvlaNex.Core
{
    /// <summary>
    /// Sends an account's waiting claim or statement files to the service as one zip.
    /// </summary>
    public static class SendFunctions
    {
        public static RemoteCallResult SendClaims(ClientConfiguration configuration, Account account)
        {
            // Claims read the unprefixed location and file type fields; SendStatements reads the
            // S-prefixed ones.
            return Send(configuration, account, true, account.FileLocation, account.FileTypeT, Constants.FILE_TYPE_CLAIM);
        }

        public static RemoteCallResult SendStatements(ClientConfiguration configuration, Account account)
        {
            return Send(configuration, account, false, account.SFileLocation, account.SFileTypeT, Constants.FILE_TYPE_STATEMENT);
        }

        /// <summary>
        /// For the KWApex file type the spool files are first turned into one KWApex file at the
        /// file location, which is then what is sent.
        /// </summary>
        private static RemoteCallResult Send(ClientConfiguration configuration, Account account, bool isClaims, string fileLocation, int fileType, string kind)
        {
            RemoteCallResult result = new RemoteCallResult();
            try
            {
                // ToInt of the KWApex code gives the stored file type number, the same number the
                // configuration page keeps as the file type index.
                if (fileType == Common.ToInt(Constants.FILE_TYPE_KWAPEX.Code))
                {
                    // The setting must match both the account Id and the kind constant; with none
                    // found, no spool file is read.
                    var setting = configuration.KWApexSettings.FirstOrDefault(x => x.AccountId == account.Id && x.FileType == kind);
                    // Each spool file becomes one string holding its whole text, in the order
                    // Directory.GetFiles returns them.
                    var spoolFiles = setting == null ? new List<string>() : Directory.GetFiles(setting.SpoolFolder).Select(File.ReadAllText).ToList();
                    var status = FileAccess.SaveKWApexFile(FileAccess.GetKWApexString(spoolFiles, setting), fileLocation);
                    // Only this exact status counts as success; any other text is returned to the
                    // caller as the error message.
                    if (status != "Process completed.")
                    {
                        result.SetLocalError(status);
                        return result;
                    }
                }

                var files = FileAccess.GetFilesToProcess(fileLocation);
                var indicator = isClaims ? "_claim_" : "_statement_";
                // The name joins the account UserId, the kind marker and DateTime.Now down to the
                // millisecond, such as C100_claim_ followed by seventeen digits.
                var zipFile = Path.Combine(Path.GetTempPath(), string.Format("{0}{1}{2:yyyyMMddHHmmssfff}.zip", account.UserId, indicator, DateTime.Now));
                string errorMessage = "";
                // CreateZip reports a failure through errorMessage; the tests show it also deletes
                // the source files when the account's delete-when-done flag for this kind is set.
                if (!FileAccess.CreateZip(zipFile, files, isClaims, ref errorMessage, account))
                {
                    result.SetLocalError(errorMessage);
                    return result;
                }

                var api = new OneTouchAPI.OneTouchAPI();
                // The upload is wrapped so that a refused session is renewed and the call repeated
                // once with the new session id, as the tests expect.
                result = DataAccess.CallWithSessionRefresh(account, sessionId => RemoteCallResult.FromJson(api.UploadFiles(sessionId, kind, zipFile)));
                if (result.Success)
                {
                    // The backup runs only after a successful upload; a non-empty message from it
                    // turns the result into a local failure.
                    result.SetErrorIf(FileAccess.BackUpFiles(account, isClaims, new List<string> { zipFile }), RemoteCallResultCode.FAILURE_LOCAL);
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as Directory.GetFiles on a missing spool folder, becomes a
                // local error instead of escaping.
                result.SetLocalError(ex.Message);
            }
            return result;
        }
    }
}
