/*
 * Exercises the library end to end: configuration download and upload, tokens, configuration
 * files, sending claims and statements as zips, session refresh, file matching, KWApex text
 * building and zip backup. The constructor calls StandIn.Start before every test, and several
 * tests read back what the service recorded through StandIn.Page, the tracking page for the
 * account's session. Working files go into folders from StandIn.NewFolder, while the configuration
 * file and backup directory are the fixed paths in Constants, which the tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvlaNex.Containers;
using EvlaNex.Core;
using EvlaNex.Presenters;
using EvlaNex.Repositories;
using ICSharpCode.SharpZipLib.Zip;
using _1TouchUtil;
using Xunit;
using FileAccess = EvlaNex.Repositories.FileAccess;

namespace OneTouch.Tests
{
    public class LibraryTests
    {
        public LibraryTests()
        {
            // xUnit builds a new instance for every test, so this runs before each one.
            StandIn.Start();
        }

        /// <summary>
        /// Builds the tracking page URL from the account's current session id and returns that
        /// page's text; the presenter is created without a view only to build the URL.
        /// </summary>
        private static string TrackPage(Account account, bool isClaims)
        {
            return StandIn.Page(new OneTouchPresenter(null).GetTrackPageUrl(account.SessionId, isClaims));
        }

        private static string LatestBackup()
        {
            // Claim backups are found by name in the shared backup directory, and the last one by
            // name is taken.
            return Directory.GetFiles(Constants.BACKUP_DIRECTORY, "*_claim_*.zip").OrderBy(x => x).Last();
        }

        private static string ZipText(string zipFile)
        {
            using (var zip = new ZipFile(zipFile))
            {
                // Single requires exactly one entry, so each zip read here must hold one file.
                var entry = zip.Cast<ZipEntry>().Single();
                return new StreamReader(zip.GetInputStream(entry)).ReadToEnd();
            }
        }

        [Fact]
        public void GetConfigXML_GivesTheUsersAccount_AndTheServicesMessageForAWrongPassword()
        {
            // A correct password returns the user's configuration with a single account; a wrong
            // one is refused with TokenError and the service's message.
            var result = DataAccess.GetConfigXML("bob", "bob-pass");
            Assert.True(result.Success);
            var account = Common.DeserializeXMLString(result.ConfigurationXml).Accounts.Single();
            Assert.Equal("C200", account.UserId);

            var refused = DataAccess.GetConfigXML("bob", "wrong");
            Assert.Equal(RemoteCallResultCode.TokenError, refused.ResultCode);
            Assert.Equal("Invalid username or password", refused.ErrorMessage);
        }

        [Fact]
        public void GetToken_GivesAToken_AndUnauthorizedForAWrongPassword()
        {
            var result = AuthenticationSupport.GetToken("alice", "alice-pass");
            Assert.True(result.Success);
            // The token round-trips through TokenInfo, and a whitespace token is stored as empty.
            Assert.Equal(result.Token, new TokenInfo(result.Token).Decrypt());
            Assert.Equal("", new TokenInfo(" ").Token);

            var refused = AuthenticationSupport.GetToken("alice", "wrong");
            // Unlike GetConfigXML, a refused login here reports Unauthorized.
            Assert.Equal(RemoteCallResultCode.Unauthorized, refused.ResultCode);
            Assert.Equal("Invalid username or password", refused.ErrorMessage);
        }

        [Fact]
        public void UploadConfigXML_IsWhatGetConfigXMLGivesBack_AndAnAccountWithoutTokenIsReported()
        {
            var account = StandIn.NewAccount();
            var noToken = new Account { Id = 2, UserId = "C200", Username = "bob" };
            // One account has a token and one has none; the unique browser path later shows that
            // this upload is what the download returns.
            var configuration = StandIn.NewConfiguration(account, noToken);
            configuration.General = new General { AlternativeBrowserPath = "uploaded-" + Guid.NewGuid() };
            FileAccess.SaveConfigurationToXMLFile(configuration, Constants.FILE_PATH_APEX_CONFIG_XML_MY_DOCUMENTS);

            List<string> invalidAccounts, otherErrors;
            // The upload is reported as failed because the second account has no token, and
            // otherErrors names it by its UserId.
            Assert.False(DataAccess.UploadConfigXML(configuration.Accounts, out invalidAccounts, out otherErrors));
            Assert.Equal(new[] { "C200: Token is not set" }, otherErrors);

            var downloaded = Common.DeserializeXMLString(DataAccess.GetConfigXML("alice", "alice-pass").ConfigurationXml);
            // The first account's upload still reached the service despite the other account's
            // failure.
            Assert.Equal(configuration.General.AlternativeBrowserPath, downloaded.General.AlternativeBrowserPath);

            account.TokenInfo = new TokenInfo("not-a-token");
            // A token the service refuses puts the UserId in invalidAccounts instead.
            Assert.False(DataAccess.UploadConfigXML(new List<Account> { account }, out invalidAccounts, out otherErrors));
            Assert.Equal(new[] { "C100" }, invalidAccounts);
        }

        [Fact]
        public void ConfigurationXml_WrittenAndReadBack_KeepsAccountsSettingsAndToken()
        {
            // Statement flags and a non-zero file type are set so the round trip checks more than
            // default values.
            var account = new Account { Id = 3, UserId = "C300", Username = "carol", FileTypeT = 1, SDeleteWhenDone = true, TokenInfo = new TokenInfo("secret") };
            var configuration = StandIn.NewConfiguration(account);
            configuration.KWApexSettings.Add(new KWApexSetting { Id = 1, AccountId = 3, FileType = Constants.FILE_TYPE_STATEMENT, SpoolFolder = "spool" });
            var file = Path.Combine(StandIn.NewFolder(), "config.xml");

            FileAccess.SaveConfigurationToXMLFile(configuration, file);
            var read = FileAccess.GetClientConfigurationFromFile(file);

            var readAccount = read.Accounts.Single();
            Assert.Equal(1, readAccount.FileTypeT);
            Assert.True(readAccount.SDeleteWhenDone);
            // Decrypting the token read back gives the original text.
            Assert.Equal("secret", readAccount.TokenInfo.Decrypt());
            Assert.Equal("spool", read.KWApexSettings.Single().SpoolFolder);
            // A missing file reads back as null rather than throwing.
            Assert.Null(FileAccess.GetClientConfigurationFromFile(file + ".missing"));
        }

        [Fact]
        public void SendClaims_UploadsTheFilesUnderANewSession_AndBacksUpTheZip()
        {
            var folder = StandIn.NewFolder();
            File.WriteAllText(Path.Combine(folder, "claim1.txt"), "claim one");
            var account = StandIn.NewAccount();
            account.DeleteWhenDone = true;
            // A wildcard in the location selects the files to send.
            account.FileLocation = folder + "\\*.txt";

            var result = SendFunctions.SendClaims(StandIn.NewConfiguration(account), account);

            Assert.True(result.Success, result.ErrorMessage);
            // The send leaves a session id on the account.
            Assert.False(string.IsNullOrEmpty(account.SessionId));
            // With DeleteWhenDone set, the sent file is removed from its folder.
            Assert.Empty(Directory.GetFiles(folder));
            var page = TrackPage(account, true);
            Assert.Contains("Claims received", page);
            // The tracking page lists the received file by name.
            Assert.Contains(": claim1.txt</li>", page);
            // The backed-up zip holds the original file text unchanged.
            Assert.Equal("claim one", ZipText(LatestBackup()));
        }

        [Fact]
        public void SendClaims_WithKWApex_SendsTheTextMadeFromTheSpoolFiles()
        {
            var spool = StandIn.NewFolder();
            // One spool file with a header line, a line containing the index key and a data line,
            // each ended by CR LF.
            File.WriteAllText(Path.Combine(spool, "00001.SPL"), "HEADER\r\n 12 34 M \r\n(PATIENT SMITH)\r\n");
            var output = StandIn.NewFolder() + "\\kwapex.txt";
            var account = StandIn.NewAccount();
            account.FileTypeT = Common.ToInt(Constants.FILE_TYPE_KWAPEX.Code);
            account.FileLocation = output;
            account.DeleteWhenDone = true;
            var configuration = StandIn.NewConfiguration(account);
            // AccountId 1 must equal the account's Id and the kind must be the claim constant, or
            // Send would find no setting.
            configuration.KWApexSettings.Add(new KWApexSetting { AccountId = 1, FileType = Constants.FILE_TYPE_CLAIM, SpoolFolder = spool, EOLCharacters = "13,10", IndexKey = " M ", IndexOffset = "0", DataOffset = "1" });

            var result = SendFunctions.SendClaims(configuration, account);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Contains(": kwapex.txt</li>", TrackPage(account, true));
            // Newlines are normalized to CR LF so the expected text compares the same on any
            // platform.
            Assert.Equal("~~NEW CLAIM~~\r\n12 34\r\n(PATIENT SMITH)\r\n\r\n", ZipText(LatestBackup()).Replace(Environment.NewLine, "\r\n"));

            string index;
            // For this line the index is expected to be 12 34, and the key is reported as found.
            Assert.True(FileAccess.GetIndex("AB 12 34 KEY", "KEY", out index));
            Assert.Equal("12 34", index);
        }

        [Fact]
        public void SendStatements_UseTheStatementFields_AndTheStatementsPage()
        {
            var folder = StandIn.NewFolder();
            File.WriteAllText(Path.Combine(folder, "statement7.txt"), "statement");
            var account = StandIn.NewAccount();
            // The claim location matches nothing, so success shows that the statement location was
            // used.
            account.FileLocation = folder + "\\nothing-here.txt";
            account.SFileLocation = folder + "\\statement*.txt";

            var result = SendFunctions.SendStatements(StandIn.NewConfiguration(account), account);

            Assert.True(result.Success, result.ErrorMessage);
            // The statement file stays because the statement delete flag was not set.
            Assert.True(File.Exists(Path.Combine(folder, "statement7.txt")));
            var page = TrackPage(account, false);
            Assert.Contains("Statements received", page);
            Assert.Contains(": statement7.txt</li>", page);
        }

        [Fact]
        public void CallWithSessionRefresh_RenewsAStaleSessionOnce_AndGivesUpOnASecondRefusal()
        {
            var account = StandIn.NewAccount();
            account.SessionId = "stale";
            var calls = new List<string>();

            var result = DataAccess.CallWithSessionRefresh(account, sessionId =>
            {
                calls.Add(sessionId);
                // Only the stale id is refused, so the second call must carry a renewed session.
                return RemoteCallResult.FromJson(sessionId == "stale" ? "{\"ResultCode\":\"InvalidSession\"}" : "{\"ResultCode\":\"OK\"}");
            });
            Assert.True(result.Success);
            // Exactly two calls: the refused one and one retry with the session id now stored on
            // the account.
            Assert.Equal(new[] { "stale", account.SessionId }, calls);

            account.TokenInfo = new TokenInfo("unknown");
            account.SessionId = "";
            // With a blank session and a token the service does not know, the refresh fails with
            // TokenError.
            Assert.Equal(RemoteCallResultCode.TokenError, DataAccess.CallWithSessionRefresh(account, sessionId => null).ResultCode);
        }

        [Fact]
        public void Send_WithNothingToSend_FailsWithTheMessage()
        {
            var account = StandIn.NewAccount();
            account.FileLocation = StandIn.NewFolder() + "\\*.txt";
            // Statements use the KWApex type with no matching setting, so that path also ends with
            // the no-files message.
            account.SFileTypeT = Common.ToInt(Constants.FILE_TYPE_KWAPEX.Code);
            account.SFileLocation = account.FileLocation;

            var claims = SendFunctions.SendClaims(StandIn.NewConfiguration(account), account);
            var statements = SendFunctions.SendStatements(StandIn.NewConfiguration(account), account);

            // An empty folder makes the send fail locally.
            Assert.Equal(RemoteCallResultCode.FAILURE_LOCAL, claims.ResultCode);
            Assert.Equal("There are no files to process", claims.ErrorMessage);
            Assert.Equal("There are no files to process", statements.ErrorMessage);
        }

        [Fact]
        public void GetFilesToProcess_TurnsSDateIntoSixCharacters()
        {
            var folder = StandIn.NewFolder();
            foreach (var name in new[] { "c151226.txt", "c15122026.txt", "x151226.txt" })
            {
                File.WriteAllText(Path.Combine(folder, name), name);
            }

            // Only names with the same prefix and exactly six characters in place of <SDATE>
            // match.
            var files = FileAccess.GetFilesToProcess(folder + "\\c<SDATE>.txt");

            Assert.Equal(new[] { "c151226.txt" }, files.Select(Path.GetFileName));
        }

        [Fact]
        public void ParseEOLChars_ReadsCodes_AndSplittingFallsBackToCRAndLF()
        {
            Assert.Equal(new[] { '\r', '\n' }, Common.ParseEOLChars("13,10"));
            // Text with no usable codes gives an empty array.
            Assert.Empty(Common.ParseEOLChars("none"));
            var setting = new KWApexSetting { EOLCharacters = "none", IndexKey = " M ", IndexOffset = "0", DataOffset = "0" };
            // With no usable end-of-line codes the text is still split at CR LF and LF, giving the
            // same shape of output as the spool test.
            Assert.Equal("~~NEW CLAIM~~\r\n1 2\r\n(A)\r\n\r\n", FileAccess.GetKWApexString(new List<string> { "x\n 1 2 M (A)\r\n" }, setting).Replace(Environment.NewLine, "\r\n"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CreateZipAndBackUpFiles_DeleteAndMoveOnlyWhenDeleteWhenDone(bool deleteWhenDone)
        {
            var folder = StandIn.NewFolder();
            var source = Path.Combine(folder, "a.txt");
            File.WriteAllText(source, "a");
            var zip = Path.Combine(folder, "z_statement_" + deleteWhenDone + ".zip");
            var account = new Account { SDeleteWhenDone = deleteWhenDone };
            string error = "";

            Assert.True(FileAccess.CreateZip(zip, new List<string> { source }, false, ref error, account));
            // CreateZip deletes the source file only when the flag is set.
            Assert.Equal(!deleteWhenDone, File.Exists(source));

            // An empty message means the backup succeeded.
            Assert.Equal("", FileAccess.BackUpFiles(account, false, new List<string> { zip }));
            Assert.Equal(!deleteWhenDone, File.Exists(zip));
            // With the flag set, the zip is moved to the backup directory under a name ending in
            // _statement_ and the zip's own name; without it, no such backup appears.
            Assert.Equal(deleteWhenDone, Directory.GetFiles(Constants.BACKUP_DIRECTORY).Any(x => x.EndsWith("_statement_z_statement_" + deleteWhenDone + ".zip")));
        }
    }
}
