using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using EvlaNex.Containers;
using EvlaNex.Core;
using EvlaNex.Presenters;
using EvlaNex.Repositories;
using _1TouchUtil;
using Xunit;
using FileAccess = EvlaNex.Repositories.FileAccess;

namespace OneTouch.Tests
{
    /// <summary>
    /// The program's windows, as the program joins them to the presenters (under Xvfb in CI).
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// The same file the program reads at start and writes on save. Every test uses it, which
        /// is why tests run one at a time.
        /// </summary>
        private static readonly string ConfigFile = Constants.FILE_PATH_APEX_CONFIG_XML_MY_DOCUMENTS;

        public WindowTests()
        {
            StandIn.Start();
            Directory.CreateDirectory(Constants.DIRECTORY_PATH_APEX_MY_DOCUMENTS);
            // File.Delete does nothing when the file is missing, so the first test starts cleanly
            // too.
            File.Delete(ConfigFile);
            File.Delete(StandIn.BrowserUrlFile);
        }

        private static ClientConfiguration SaveConfiguration(params Account[] accounts)
        {
            var configuration = StandIn.NewConfiguration(accounts);
            // Replaces General with one whose only setting is the browser path, so launched URLs
            // go to browser.sh.
            configuration.General = new General { AlternativeBrowserPath = Path.Combine(StandIn.Root, "tests", "OneTouch.Tests", "browser.sh") };
            FileAccess.SaveConfigurationToXMLFile(configuration, ConfigFile);
            return configuration;
        }

        private static Account Bob()
        {
            // A second account with no token that is not the default.
            return new Account { Id = 2, UserId = "C200", Username = "bob" };
        }

        [Fact]
        public void MainWindow_Start_ListsTheAccounts_AndSelectsTheDefaultOne()
        {
            // Bob is saved first, so the list keeps the saved order ("UserId | Username") while
            // the default account alice is still the one selected.
            SaveConfiguration(Bob(), StandIn.NewAccount());
            using (var window = new MainForm())
            {
                window.Show();
                Assert.Equal(new[] { "C200 | bob", "C100 | alice" }, window.Clients.Select(x => x.ClientName));
                Assert.Equal("C100", window.CurrentClient.ClientID);
            }

            // With no configuration file, the window starts with no clients and no current client.
            File.Delete(ConfigFile);
            using (var window = new MainForm())
            {
                window.Show();
                Assert.Empty(window.Clients);
                Assert.Null(window.CurrentClient);
            }
        }

        [Fact]
        public void ConfigurationPage_GetsTheConfigurationFromTheService()
        {
            // A page with no configuration and no client; RetrieveConfiguration fetches bob's
            // settings with his password and writes a file that holds only bob.
            using (var page = new ConfigurationForm(null, null))
            {
                page.Username = "bob";
                page.RetrieveConfiguration("bob-pass");

                Assert.Equal("C200", page.ClientID);
                Assert.Equal("C200", page.CurrentClient.ClientID);
            }
            Assert.Equal("bob", FileAccess.GetClientConfigurationFromFile(ConfigFile).Accounts.Single().Username);
        }

        [Fact]
        public void ConfigurationPage_ShowsTheAccountsSettings_OrTheKWApexDefaults()
        {
            // Account-level FileTypeT and FileLocation fill the claim fields. The claim KW setting
            // with ClaimMarkerPos "E" shows as marker-at-end. Statement has no setting, so its
            // field shows the presenter's new-setting default.
            var configuration = SaveConfiguration(new Account { Id = 1, UserId = "C100", Username = "alice", FileTypeT = 1, FileLocation = "claims" });
            configuration.KWApexSettings.Add(new KWApexSetting { Id = 1, AccountId = 1, FileType = Constants.FILE_TYPE_CLAIM, SpoolFolder = "spool", ClaimMarkerPos = "E" });
            using (var page = new ConfigurationForm(configuration, new ApexClient { ClientID = "C100" }))
            {
                page.Show();

                Assert.Equal("claims", page.ClaimFileLocation);
                Assert.Equal(1, page.ClaimFileType);
                Assert.Equal("spool", page.ClaimKWSpoolFolder);
                Assert.True(page.ClaimKWIsMarkerStringEnd);
                Assert.Equal(new ConfigurationPresenter(page).GetNewKWApexSetting().SpoolFolder, page.StatementKWSpoolFolder);
                Assert.Equal(configuration.General.AlternativeBrowserPath, page.BrowserPath);
            }
        }

        [Fact]
        public void ConfigurationPage_Save_StoresAndUploadsThePage_AndRefusesAnEmptyUsername()
        {
            var configuration = SaveConfiguration(StandIn.NewAccount());
            using (var page = new ConfigurationForm(configuration, new ApexClient { ClientID = "C100" }))
            {
                page.Show();
                page.Username = "";
                // The exact message text is checked, so changing it breaks this test.
                Assert.Equal("Username is missing under the \"Accounts\" tab.", new ConfigurationPresenter(page).ValidatePageRequiredFields());

                page.Username = "alice";
                // Choosing the KWApex file type for statements makes save store a statement KW
                // setting; claim has none, so none is saved for it.
                page.StatementFileType = Common.ToInt(Constants.FILE_TYPE_KWAPEX.Code);
                page.StatementKWSpoolFolder = "statement-spool";
                page.BrowserPath = "saved-browser";
                page.SaveConfiguration();
            }

            var saved = FileAccess.GetClientConfigurationFromFile(ConfigFile);
            Assert.Equal("statement-spool", saved.KWApexSettings.Single(x => x.FileType == Constants.FILE_TYPE_STATEMENT).SpoolFolder);
            Assert.DoesNotContain(saved.KWApexSettings, x => x.FileType == Constants.FILE_TYPE_CLAIM);
            var uploaded = Common.DeserializeXMLString(DataAccess.GetConfigXML("alice", "alice-pass").ConfigurationXml);
            Assert.Equal("saved-browser", uploaded.General.AlternativeBrowserPath);
        }

        [Fact]
        public void ConfigurationPage_RemoveAccount_DropsItAndItsKWApexSettings()
        {
            // Removing the current client C100 should drop its account and the KW setting with
            // AccountId 1, keep bob's setting (AccountId 2), switch to C200 and save the file.
            var configuration = SaveConfiguration(new Account { Id = 1, UserId = "C100", Username = "alice" }, Bob());
            configuration.KWApexSettings.Add(new KWApexSetting { Id = 1, AccountId = 1, FileType = Constants.FILE_TYPE_CLAIM });
            configuration.KWApexSettings.Add(new KWApexSetting { Id = 2, AccountId = 2, FileType = Constants.FILE_TYPE_CLAIM });
            using (var page = new ConfigurationForm(configuration, new ApexClient { ClientID = "C100" }))
            {
                page.RemoveAccount();
                Assert.Equal("C200", page.CurrentClient.ClientID);
            }

            var saved = FileAccess.GetClientConfigurationFromFile(ConfigFile);
            Assert.Equal("C200", saved.Accounts.Single().UserId);
            Assert.Equal(2, saved.KWApexSettings.Single().AccountId);

            // A second removal with KWApexSettings set to null checks that removal still works
            // without a settings list; it acts on the same in-memory configuration.
            configuration.KWApexSettings = null;
            using (var page = new ConfigurationForm(configuration, new ApexClient { ClientID = "C200" }))
            {
                page.RemoveAccount();
            }
            Assert.Empty(configuration.Accounts);
        }

        [Fact]
        public void UpdateToken_KeepsTheNewToken_AndCancelLeavesIt()
        {
            var account = new Account { Username = "alice" };
            bool done;

            // OK with valid credentials stores the new token, encrypted, in account.TokenInfo and
            // reports done.
            var result = OneTouchUtil.HandleTokenUpdateResult(account, null, DialogResult.OK, "alice", "alice-pass", out done);
            Assert.True(done && result.Success);
            Assert.Equal(result.Token, account.TokenInfo.Decrypt());

            // Cancel with an empty password also reports done, returns the error message and
            // leaves the token from the first call in place.
            var cancelled = OneTouchUtil.HandleTokenUpdateResult(account, null, DialogResult.Cancel, "alice", "", out done);
            Assert.True(done);
            Assert.Equal("Token was not updated", cancelled.ErrorMessage);
            Assert.Equal(result.Token, account.TokenInfo.Decrypt());
        }

        [Fact]
        public void MainWindow_SendClaims_OpensTheClaimsPage_AndKeepsTheNewSession()
        {
            var folder = StandIn.NewFolder();
            File.WriteAllText(Path.Combine(folder, "window-claim.txt"), "claim");
            var account = StandIn.NewAccount();
            // A backslash path with a *.txt pattern; the claims page should list the one file
            // written into the folder.
            account.FileLocation = folder + "\\*.txt";
            SaveConfiguration(account);
            using (var window = new MainForm())
            {
                window.Show();
                window.RunAction(OneTouchAction.SEND_CLAIMS);
            }

            var url = StandIn.WaitForBrowserUrl();
            Assert.Contains(": window-claim.txt</li>", StandIn.Page(url));
            var sessionId = FileAccess.GetClientConfigurationFromFile(ConfigFile).Accounts.Single().SessionId;
            // The session id saved after the action must be the one in the opened URL.
            Assert.Contains("sessionId=" + sessionId, url);
        }

        [Fact]
        public void MainWindow_LoginOnly_OpensTheLoginPageWithAFreshSession()
        {
            var account = StandIn.NewAccount();
            // A preset session id, so the test can show that LOGIN_ONLY replaces it.
            account.SessionId = "old";
            SaveConfiguration(account);
            using (var window = new MainForm())
            {
                window.Show();
                window.RunAction(OneTouchAction.LOGIN_ONLY);
            }

            Assert.Contains("Signed in as alice (client C100)", StandIn.Page(StandIn.WaitForBrowserUrl()));
            Assert.NotEqual("old", FileAccess.GetClientConfigurationFromFile(ConfigFile).Accounts.Single().SessionId);
        }

        [Fact]
        public void Updates_ShownForAnotherVersion_AndTheUpdaterStartsBesideTheProgram()
        {
            // Under the test host the program is the host, so the updater the build put beside
            // OneTouch.exe is put beside the host for this test.
            var updater = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), Constants.UPDATER_EXE);
            // The test takes the appearance of this log file as the sign that the updater ran.
            var log = Path.ChangeExtension(updater, ".log");
            // Overwriting lets a copy left by an earlier run be replaced without error.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.UPDATER_EXE), updater, true);
            try
            {
                using (var page = new ConfigurationForm(null, null))
                {
                    var presenter = new ConfigurationPresenter(page);
                    string errorMessage;
                    Assert.True(presenter.ShowGetUpdatesButton(out errorMessage));

                    presenter.UpdateOneTouch();
                }
                Assert.True(StandIn.WaitForFile(log));
            }
            finally
            {
                // Waits half a second before removing the copied updater and its log, so they are
                // not removed while the started updater may still be using them.
                Thread.Sleep(500);
                File.Delete(updater);
                File.Delete(log);
            }
        }

        [Fact]
        public void Waiter_ShowsOverTheWindow_AndGoesAfterTheCall()
        {
            using (var window = new MainForm())
            {
                window.Show();
                PleaseWait waiter = null;

                // ShowWaiter creates the PleaseWait through the ref parameter and places it 170
                // pixels below the window's top.
                OneTouchUtil.ShowWaiter(window, ref waiter);
                Assert.True(waiter.Visible);
                Assert.Equal(window.Location.Y + 170, waiter.Location.Y);

                // HideWaiter clears the reference, and the window ends fully opaque.
                OneTouchUtil.HideWaiter(window, ref waiter);
                Assert.Null(waiter);
                Assert.Equal(1, window.Opacity);
            }
        }
    }
}
