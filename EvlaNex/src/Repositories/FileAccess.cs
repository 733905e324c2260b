/*
 * Handles the program's local files. It lists input files by a path mask with date placeholders,
 * turns spool text into KWApex text made of index and value line pairs, writes that text, zips
 * inputs, backs up or deletes processed files, reads and writes the configuration files, and opens
 * URLs. For KWApex, GetKWApexString splits each spool content into lines, and GetKWApexFileString
 * scans them for the index key, calling GetIndex and GetValue on lines at the configured offsets.
 * The isClaims flag picks which account flag, DeleteWhenDone or SDeleteWhenDone, allows deleting
 * or backing up.
 */
using EvlaNex.Containers;
using EvlaNex.Core;
using EvlaNex.OneTouchAPI;
using _1TouchUtil;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using System.Windows.Forms;

namespace EvlaNex.Repositories
{
    public class FileAccess
    {
        #region Public Methods

        /// <summary>
        /// Joins the two integers just before the first indexKey with one space. Example: "A 12 05
        /// KEY(x)" with key "KEY" gives the parts A, 12 and 05, and the index "12 5", since
        /// int.Parse drops the leading zero. Returns false when the key is absent, fewer than two
        /// parts precede it, or either of the last two is not an integer.
        /// </summary>
        public static bool GetIndex(string line, string indexKey, out string index)
        {
            index = "";
            string temp = "";
            if (line.IndexOf(indexKey) >= 0)
            {
                temp = line.Substring(0, line.IndexOf(indexKey));
            }

            // When the key is missing, temp stays empty, Split gives no element and the check
            // below returns false. Empty parts, such as the one left by the space before the key,
            // are dropped.
            string[] arr = temp.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // if there are fewer than 2 space-separated parts, return false
            if (arr.Length < 2)
            {
                return false;
            }
            try
            {
                int i2 = int.Parse(arr[arr.Length - 1]);
                int i1 = int.Parse(arr[arr.Length - 2]);

                index = i1 + " " + i2;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the text from the first '(' through the last ')', inclusive, so "x = (a(b)c) d"
        /// gives "(a(b)c)". With no '(', Substring throws and false is returned. With no ')' after
        /// the '(', the value is empty and true is still returned.
        /// </summary>
        public static bool GetValue(string line, out string value)
        {
            value = "";

            try
            {
                string temp = line.Substring(line.IndexOf('('));
                value = temp.Substring(0, temp.LastIndexOf(')') + 1);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Zips each file under its bare name and last write time, reading it whole into memory,
        /// then deletes the sources when the account's flag for this kind is set. Returns whether
        /// the zip exists. An empty list returns false after the zip file has already been created;
        /// other errors are not caught.
        /// </summary>
        public static bool CreateZip(string outZipFile, List<String> filesToZip, bool isClaims, ref string errorMessage, Account selectedAccount)
        {
            using (ZipOutputStream zipOutput = new ZipOutputStream(File.Create(outZipFile)))
            {
                if (filesToZip.Count == 0)
                {
                    errorMessage = "There are no files to process";
                    return false;
                }

                foreach (var file in filesToZip)
                {
                    FileInfo fi = new FileInfo(file);

                    ZipEntry entry = new ZipEntry(fi.Name);
                    using (FileStream fs = File.OpenRead(file))
                    {
                        byte[] buffer = new byte[Convert.ToInt32(fs.Length)];
                        fs.Read(buffer, 0, (Int32)fs.Length);
                        entry.DateTime = fi.LastWriteTime;
                        entry.Size = fs.Length;
                        fs.Close();
                        zipOutput.PutNextEntry(entry);
                        zipOutput.Write(buffer, 0, buffer.Length);
                    }
                }

                // Finish writes the archive's central directory, without which the zip cannot be
                // read.
                zipOutput.Finish();
                zipOutput.Close();
            }

            // Sources are deleted only after the zip stream has been closed.
            if ((isClaims && selectedAccount.DeleteWhenDone) || (!isClaims && selectedAccount.SDeleteWhenDone))
            {
                foreach (var file in filesToZip)
                {
                    File.Delete(file);
                }
            }

            return File.Exists(outZipFile);
        }

        /// <summary>
        /// Starts the given browser with url as its argument; with no browser path, it passes url
        /// itself to Process.Start. A start failure returns a local error holding the exception
        /// text.
        /// </summary>
        public static RemoteCallResult OpenBrowser(string browserExePath, string url)
        {
            RemoteCallResult result = new RemoteCallResult();
            result.SetSuccess();
            try
            {
                if (!Common.IsNullOrEmpty(browserExePath))
                {
                    Process.Start(browserExePath, url);
                }
                else
                {
                    Process.Start(url);
                }
            }
            catch (Exception ex)
            {
                result.SetLocalError(ex.ToString());
            }
            return result;
        }

        public static string GetKWApexFileString(KWApexSetting setting, List<string> fileLines)
        {
            StringBuilder sb = new StringBuilder();

            if (fileLines != null)
            {
                if (fileLines.Count > 0)
                {
                    sb.AppendLine("~~NEW CLAIM~~");
                    bool claimMarkerProvided = !string.IsNullOrEmpty(setting.ClaimMarkerString);

                    int i = -1;
                    foreach (var line in fileLines)
                    {
                        i++;

                        if (claimMarkerProvided)
                        {
                            // A marker line that also holds the key both starts a new claim and is
                            // read as an index line.
                            if (line.Contains(setting.ClaimMarkerString))
                            {
                                sb.AppendLine("~~NEW CLAIM~~");
                                if (!line.Contains(setting.IndexKey))
                                {
                                    continue;
                                }
                            }
                            else if (!line.Contains(setting.IndexKey))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (!line.Contains(setting.IndexKey))
                            {
                                continue;
                            }
                        }

                        string index = "", value = "";

                        // GetIndex looks for IndexKey again on the offset line, so with a nonzero
                        // IndexOffset that line must contain the key too.
                        bool indexFound = GetIndex(fileLines[i + Int32.Parse(setting.IndexOffset)], setting.IndexKey, out index);
                        bool valueFound = GetValue(fileLines[i + Int32.Parse(setting.DataOffset)], out value);

                        if (indexFound)
                        {
                            if (valueFound)
                            {
                                sb.AppendLine(index);
                                sb.AppendLine(value);
                            }
                        }
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Splits each non-empty content on the setting's EOL characters, or on CR and LF when none
        /// parse, and appends its KWApex text. Empty lines are dropped, so offsets count only
        /// non-empty lines; for example, "a\r\n\r\nb" gives two lines. Null or empty input, or a
        /// null setting, yields an empty string.
        /// </summary>
        public static string GetKWApexString(List<string> spoolFileContents, KWApexSetting kwSetting)
        {
            StringBuilder sb = new StringBuilder();

            if (spoolFileContents != null)
            {
                if (spoolFileContents.Count > 0)
                {
                    if (kwSetting != null)
                    {
                        foreach (string tempFile in spoolFileContents)
                        {
                            if (!Common.IsNullOrEmpty(tempFile))
                            {
                                var eolChars = Common.ParseEOLChars(kwSetting.EOLCharacters);

                                var tempFileLines = new List<string>();
                                if (eolChars.Length > 0)
                                {
                                    tempFileLines = tempFile.Split(eolChars, StringSplitOptions.RemoveEmptyEntries).ToList();
                                }
                                else
                                {
                                    tempFileLines = tempFile.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                }
                                string kwApexResult = FileAccess.GetKWApexFileString(kwSetting, tempFileLines);
                                sb.AppendLine(kwApexResult);
                            }
                        }
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Overwrites outputFilePath and returns a status message. The message is a completion
        /// notice, a no-files notice for empty text (nothing is written), or the exception text
        /// inside a parsing message.
        /// </summary>
        public static string SaveKWApexFile(string kwApexString, string outputFilePath)
        {
            string status = "Process completed.";
            try
            {
                if (!Common.IsNullOrEmpty(kwApexString))
                {
                    File.WriteAllText(outputFilePath, kwApexString);
                }
                else
                {
                    status = "There are no files to process";
                }
            }
            catch (Exception ex)
            {
                status = string.Format("Problem parsing KWApex files. Message: {0}", ex);
            }

            return status;

        }

        /// <summary>
        /// Creates the program's documents folder whatever xmlFilePath is, then returns the parsed
        /// file, or null when the file is missing. Parse errors propagate.
        /// </summary>
        public static ClientConfiguration GetClientConfigurationFromFile(string xmlFilePath)
        {
            ClientConfiguration clientConfiguration = null;
            if (!Directory.Exists(Core.Constants.DIRECTORY_PATH_APEX_MY_DOCUMENTS))
            {
                Directory.CreateDirectory(Core.Constants.DIRECTORY_PATH_APEX_MY_DOCUMENTS);
            }

            if (File.Exists(xmlFilePath))
            {
                clientConfiguration = Common.DeserializeXMLString(File.ReadAllText(xmlFilePath));
            }

            return clientConfiguration;
        }

        public static void SaveConfigurationToXMLFile(ClientConfiguration clientConfiguration, string xmlFilePath)
        {
            string XMLContents = Common.SerializeClientConfiguration(clientConfiguration);

            FileInfo fileInfo = new FileInfo(xmlFilePath);

            if (!Directory.Exists(fileInfo.DirectoryName))
            {
                Directory.CreateDirectory(fileInfo.DirectoryName);
            }

            File.WriteAllText(xmlFilePath, XMLContents);
        }

        /// <summary>
        /// Backs up only when the account's flag for this kind is set, choosing files by "_claim_"
        /// or "_statement_". An empty status means nothing failed.
        /// </summary>
        public static string BackUpFiles(Account selectedAccount, bool isClaims, List<string> filesToBackup)
        {
            string status = "";
            try
            {
                if (!Directory.Exists(Core.Constants.BACKUP_DIRECTORY))
                {
                    Directory.CreateDirectory(Core.Constants.BACKUP_DIRECTORY);
                }

                if (isClaims)
                {
                    if (selectedAccount.DeleteWhenDone)
                    {
                        status = BackUpFiles(filesToBackup, "_claim_");
                    }
                }
                else
                {
                    if (selectedAccount.SDeleteWhenDone)
                    {
                        status = BackUpFiles(filesToBackup, "_statement_");
                    }
                }
            }
            catch (Exception ex)
            {
                status = ex.ToString();
            }
            return status;
        }

        /// <summary>
        /// Moves each listed file whose name holds the indicator into the backup folder, named as
        /// local time, then indicator, then name. Example: "in_claim_1.txt" moved at 14:05:09
        /// becomes "MMddyyyy_140509_claim_in_claim_1.txt" with that day's digits. It then deletes
        /// backup files with the indicator last written over seven days ago; that list is taken
        /// before the moves.
        /// </summary>
        public static string BackUpFiles(List<string> filesToBackup, string fileTypeIndicator)
        {
            string status = "";
            try
            {
                List<FileInfo> filesToBackUp = filesToBackup.Select(x => new FileInfo(x)).Where(x => x.Name.Contains(fileTypeIndicator)).ToList();
                List<FileInfo> filesToDelete = Directory.GetFiles(Core.Constants.BACKUP_DIRECTORY, "*.*").ToList().Select(x => new FileInfo(x)).Where(x => x.Name.Contains(fileTypeIndicator) && x.LastWriteTime < DateTime.Now.ToLocalTime().AddDays(-7)).ToList();

                foreach (FileInfo fileToBackUp in filesToBackUp)
                {
                    // MoveTo throws if the target exists, so a name clash ends the remaining moves
                    // and the cleanup, and the exception text is returned.
                    string backupFilePath = Path.Combine(Core.Constants.BACKUP_DIRECTORY, string.Format("{0:MMddyyyy_HHmmss}{1}{2}", DateTime.Now.ToLocalTime(), fileTypeIndicator, fileToBackUp.Name.Substring(fileToBackUp.Name.LastIndexOf("\\") + 1)));
                    fileToBackUp.MoveTo(backupFilePath);
                }

                foreach (FileInfo fileToDelete in filesToDelete)
                {
                    fileToDelete.Delete();
                }
            }

            catch (Exception ex)
            {
                status = ex.ToString();
            }
            return status;
        }

        /// <summary>
        /// Uses the same flag rule as CreateZip and skips paths that no longer exist. The first
        /// failure stops the loop and its text is returned.
        /// </summary>
        public static string DeleteFiles(List<string> filesToDelete, bool isClaims, Account selectedAccount)
        {
            string status = "";

            bool delete = (isClaims && selectedAccount.DeleteWhenDone) || (!isClaims && selectedAccount.SDeleteWhenDone);
            if (delete)
            {
                try
                {
                    foreach (var file in filesToDelete)
                    {
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                        }
                    }
                }
                catch (Exception ex)
                {
                    status = ex.ToString();
                }
            }
            return status;
        }

        /// <summary>
        /// Splits the path at the last backslash into folder and mask, and replaces &lt;SDATE&gt;
        /// with six '?' and &lt;LDATE&gt; with eight, in all upper or all lower case only. Example:
        /// "C:\in\c&lt;LDATE&gt;.txt" searches C:\in\ for "c????????.txt". A path with no backslash
        /// gives an empty folder, which Directory.GetFiles rejects.
        /// </summary>
        public static List<string> GetFilesToProcess(string fileOrWildcardPath)
        {
            string directory = fileOrWildcardPath.Substring(0, fileOrWildcardPath.LastIndexOf("\\") + 1);
            string fileMask = fileOrWildcardPath.Substring(fileOrWildcardPath.LastIndexOf("\\") + 1);

            fileMask = fileMask.Replace("<SDATE>", "??????");
            fileMask = fileMask.Replace("<LDATE>", "????????");

            fileMask = fileMask.Replace("<sdate>", "??????");
            fileMask = fileMask.Replace("<ldate>", "????????");

            return Directory.GetFiles(directory, fileMask).ToList();
        }

        public static bool ConfigFileExists()
        {
            return System.IO.File.Exists(Core.Constants.FILE_PATH_APEX_CONFIG_XML_MY_DOCUMENTS);
        }

        /// <summary>
        /// Returns an empty string, not null, when the file is missing.
        /// </summary>
        public static string GetConfigXML()
        {
            string xmlText = string.Empty;
            if (System.IO.File.Exists(Core.Constants.FILE_PATH_APEX_CONFIG_XML_MY_DOCUMENTS))
            {
                xmlText = System.IO.File.ReadAllText(Core.Constants.FILE_PATH_APEX_CONFIG_XML_MY_DOCUMENTS);
            }

            return xmlText;
        }

        /// <summary>
        /// Empty text writes nothing and still returns true; only a write failure returns false.
        /// </summary>
        public static bool SaveConfigXML(string xmlText)
        {
            bool success = true;
            if (!Common.IsNullOrEmpty(xmlText))
            {
                try
                {
                    System.IO.File.WriteAllText(Core.Constants.FILE_PATH_APEX_CONFIG_XML_MY_DOCUMENTS, xmlText);
                }
                catch
                {
                    success = false;
                }
            }

            return success;
        }

        #endregion
    }
}
