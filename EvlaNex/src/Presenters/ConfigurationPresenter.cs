/*
 * Moves settings between an IConfiguration page and the ClientConfiguration object that page
 * holds, and passes saving, uploading and update work to FileAccess and DataAccess. LoadPageValues
 * fills page fields from three sources: the account matching the page's current client, the
 * General section, and that account's claim and statement KWApex settings, with defaults used
 * where a setting is missing. SetConfigurationFromPage goes the other way and edits
 * _page.Configuration in place. It writes General first, then the account fields and the default
 * flag, then one KWApex setting per file type. Nothing reaches disk or the server until
 * SaveConfigToFile or UploadConfigFile is called.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvlaNex.Containers;
using EvlaNex.Core;
using EvlaNex.Repositories;
using EvlaNex.Views;
using _1TouchUtil;
using FileAccess = EvlaNex.Repositories.FileAccess;

namespace EvlaNex.Presenters {

    public class ConfigurationPresenter {
        /// <summary>
        /// The page whose Configuration object is the single shared state that both directions read
        /// and modify; no separate copy is kept here.
        /// </summary>
        private readonly IConfiguration _page;

        public ConfigurationPresenter(IConfiguration page) {
            _page = page;
        }

        /// <summary>
        /// Copies the page's claim, statement and login fields into the given account; a null
        /// account is ignored.
        /// </summary>
        public void SetAccountValuesFromPage(Account account) {
            if (account != null) {
                account.DeleteWhenDone = _page.ClaimDeleteAfterUpload;
                account.FileLocation = _page.ClaimFileLocation;
                account.FileTypeT = _page.ClaimFileType;

                account.SDeleteWhenDone = _page.StatementDeleteAfterUpload;
                account.SFileLocation = _page.StatementFileLocation;
                account.SFileTypeT = _page.StatementFileType;

                account.IsDefault = _page.IsDefaultAccount;
                account.UserId = _page.ClientID;
                account.Username = _page.Username;
                // The password is blanked on every save from the page instead of being copied from
                // it.
                account.Password = "";
                account.SessionId = _page.SessionId;
                // Clears IsDefault on every configured account whose Id differs from this one, so
                // among accounts with other Ids none stays default; this account keeps the flag
                // set from the page just above.
                if (_page.IsDefaultAccount) {
                    if (_page.Configuration != null && _page.Configuration.Accounts != null) {
                        foreach (var acc in _page.Configuration.Accounts.Where(acc => acc.Id != account.Id)) {
                            acc.IsDefault = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A new KWApex setting is added only when the page's file type of this kind (claim or
        /// statement) is KWApex. Existing settings for this account
        /// and file type are updated whatever the file type. If several match, only the first is
        /// written.
        /// </summary>
        public void SetConfigurationKWApexSettingsFromPage(int accountID, string fileType) {
            // Without a configuration or an existing KWApexSettings list nothing is added or
            // updated, even when the page selects KWApex.
            if (_page.Configuration != null && _page.Configuration.KWApexSettings != null) {
                // Any fileType other than the statement constant reads the page's claim file type,
                // so passing the claim constant compares ClaimFileType.
                var pageFileType = fileType == Constants.FILE_TYPE_STATEMENT ? _page.StatementFileType : _page.ClaimFileType;
                // The page holds the file type as an int, so the KWApex code is converted with
                // Common.ToInt before comparing.
                if (pageFileType == Common.ToInt(Constants.FILE_TYPE_KWAPEX.Code)) {
                    if (_page.Configuration.KWApexSettings.Where(x => x.AccountId == accountID && x.FileType == fileType).Count() == 0) {
                        var kw = new KWApexSetting();
                        kw.AccountId = accountID;
                        kw.Id = GetNewKWApexSettingsID(_page.Configuration);
                        kw.FileType = fileType;

                        _page.Configuration.KWApexSettings.Add(kw);
                    }
                }
                // Queried again so that a setting added just above is found and filled from the
                // page in the same call.
                var kwAccountMatches = _page.Configuration.KWApexSettings.Where(x => x.AccountId == accountID && x.FileType == fileType).ToList();
                if (kwAccountMatches.Count > 0) {
                    // A fileType equal to neither constant can still find matches, but nothing is
                    // updated.
                    if (fileType == Constants.FILE_TYPE_CLAIM) {
                        SetClaimKWApexValuesFromPage(kwAccountMatches[0]);
                    } else if (fileType == Constants.FILE_TYPE_STATEMENT) {
                        SetStatementKWApexValuesFromPage(kwAccountMatches[0]);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the page's browser path into General and creates General with Version 2 when the
        /// configuration has none. An existing General keeps its Version, and a null configuration
        /// is left alone.
        /// </summary>
        public void SetConfigurationGeneralValuesFromPage() {
            if (_page.Configuration != null) {
                if (_page.Configuration.General != null) {

                    _page.Configuration.General.AlternativeBrowserPath = _page.BrowserPath;
                } else {
                    _page.Configuration.General = new General();
                    _page.Configuration.General.AlternativeBrowserPath = _page.BrowserPath;
                    _page.Configuration.General.Version = 2;
                }
            }
        }

        /// <summary>
        /// Applies the page to the given account and the shared configuration. The account must be
        /// non-null because IsDefault is read before any null check. The order is General first,
        /// then the default flag and account fields, and KWApex settings last, which are keyed by
        /// account.Id.
        /// </summary>
        public void SetConfigurationFromPage(Account account) {
            SetConfigurationGeneralValuesFromPage();

            // For an account already marked default, ClearDefaultAccount is called on the
            // configuration and IsDefault is set true again on this account.
            // SetAccountValuesFromPage then overwrites IsDefault with the page's choice.
            if (account.IsDefault) {
                ClientConfigurationSupport.ClearDefaultAccount(_page.Configuration);
                account.IsDefault = true;
            }

            SetAccountValuesFromPage(account);

            // One call per file type; each call adds or updates at most one setting.
            SetConfigurationKWApexSettingsFromPage(account.Id, Constants.FILE_TYPE_CLAIM);
            SetConfigurationKWApexSettingsFromPage(account.Id, Constants.FILE_TYPE_STATEMENT);
        }

        /// <summary>
        /// Reverse of SetAccountValuesFromPage without the password. A null account leaves every
        /// page field at its previous value.
        /// </summary>
        public void SetPageAccountValues(Account account) {
            if (account != null) {
                _page.ClaimDeleteAfterUpload = account.DeleteWhenDone;
                _page.ClaimFileLocation = account.FileLocation;
                _page.ClaimFileType = account.FileTypeT;

                _page.StatementDeleteAfterUpload = account.SDeleteWhenDone;
                _page.StatementFileLocation = account.SFileLocation;
                _page.StatementFileType = account.SFileTypeT;

                _page.IsDefaultAccount = account.IsDefault;
                _page.ClientID = account.UserId;
                _page.Username = account.Username;
                _page.SessionId = account.SessionId;
            }
        }

        public void SetPageUsernameAndClientId(string username, string clientId) {
            _page.Username = username;
            _page.ClientID = clientId;
        }

        /// <summary>
        /// Splits ClaimMarkerPos into two page booleans; a value equal to neither position constant
        /// leaves both false. Unlike the statement variant, kwApexSetting must not be null.
        /// </summary>
        public void SetPageClaimKWApexValues(KWApexSetting kwApexSetting) {
            _page.ClaimKWEOLCharacters = kwApexSetting.EOLCharacters;
            _page.ClaimKWIsMarkerStringBeg = kwApexSetting.ClaimMarkerPos == Constants.CLAIM_MARKER_POSITION_BEGINNING;
            _page.ClaimKWIsMarkerStringEnd = kwApexSetting.ClaimMarkerPos == Constants.CLAIM_MARKER_POSITION_END;
            _page.ClaimKWIsMoreThan1ClaimPerFile = kwApexSetting.MoreThanOneClaimPerFile;
            _page.ClaimKWDataKey = kwApexSetting.DataKey;
            _page.ClaimKWDataOffset = kwApexSetting.DataOffset;
            _page.ClaimKWIndexKey = kwApexSetting.IndexKey;
            _page.ClaimKWIndexOffset = kwApexSetting.IndexOffset;
            _page.ClaimKWMarkerString = kwApexSetting.ClaimMarkerString;
            _page.ClaimKWSpoolFolder = kwApexSetting.SpoolFolder;
        }

        public void SetPageGeneralValues(General general) {
            if (general != null) {
                _page.BrowserPath = general.AlternativeBrowserPath;
            }
        }

        /// <summary>
        /// Shows the first claim setting and the first statement setting of the selected account.
        /// When the account is null, the settings list is null, or no setting of a type exists,
        /// defaults from GetNewKWApexSetting are shown for that type. _page.Configuration must be
        /// non-null when an account is passed.
        /// </summary>
        public void SetPageKWApexValues(Account selectedAccount) {
            var claimKW = new List<KWApexSetting>();
            var statementKW = new List<KWApexSetting>();
            if (selectedAccount != null) {
                if (_page.Configuration.KWApexSettings != null) {
                    claimKW = _page.Configuration.KWApexSettings.Where(x => x.AccountId == selectedAccount.Id && x.FileType == Constants.FILE_TYPE_CLAIM).ToList();
                    statementKW = _page.Configuration.KWApexSettings.Where(x => x.AccountId == selectedAccount.Id && x.FileType == Constants.FILE_TYPE_STATEMENT).ToList();
                }
            }
            if (claimKW.Count > 0) {
                SetPageClaimKWApexValues(claimKW[0]);
            } else {
                var defaultKWApexSetting = GetNewKWApexSetting();
                SetPageClaimKWApexValues(defaultKWApexSetting);
            }
            if (statementKW.Count > 0) {
                SetPageStatementKWApexValues(statementKW[0]);
            } else {
                var defaultKWApexSetting = GetNewKWApexSetting();
                SetPageStatementKWApexValues(defaultKWApexSetting);
            }
        }

        /// <summary>
        /// Builds the defaults shown when an account has no setting of a type. Id, AccountId,
        /// FileType and ClaimMarkerString are left unset, and the object is not added to the
        /// configuration.
        /// </summary>
        public KWApexSetting GetNewKWApexSetting() {
            return new KWApexSetting() { IndexKey = " M ", IndexOffset = "0", DataKey = " M ", DataOffset = "0", ClaimMarkerPos = Constants.CLAIM_MARKER_POSITION_BEGINNING, EOLCharacters = "10",
                SpoolFolder = @"C:\Windows\System32\spool\PRINTERS\", MoreThanOneClaimPerFile = true };
        }

        /// <summary>
        /// Same mapping as the claim variant but ignores a null setting; statements reuse the
        /// setting's claim-named fields ClaimMarkerPos, MoreThanOneClaimPerFile and
        /// ClaimMarkerString.
        /// </summary>
        public void SetPageStatementKWApexValues(KWApexSetting kwApexSetting) {
            if (kwApexSetting != null) {
                _page.StatementKWEOLCharacters = kwApexSetting.EOLCharacters;
                _page.StatementKWIsMarkerStringBeg = kwApexSetting.ClaimMarkerPos == Constants.CLAIM_MARKER_POSITION_BEGINNING;
                _page.StatementKWIsMarkerStringEnd = kwApexSetting.ClaimMarkerPos == Constants.CLAIM_MARKER_POSITION_END;
                _page.StatementKWIsMoreThan1StatementPerFile = kwApexSetting.MoreThanOneClaimPerFile;
                _page.StatementKWDataKey = kwApexSetting.DataKey;
                _page.StatementKWDataOffset = kwApexSetting.DataOffset;
                _page.StatementKWIndexKey = kwApexSetting.IndexKey;
                _page.StatementKWIndexOffset = kwApexSetting.IndexOffset;
                _page.StatementKWMarkerString = kwApexSetting.ClaimMarkerString;
                _page.StatementKWSpoolFolder = kwApexSetting.SpoolFolder;
            }
        }

        public void SetClaimKWApexValuesFromPage(KWApexSetting kwApexSetting) {
            if (kwApexSetting != null) {
                kwApexSetting.EOLCharacters = _page.ClaimKWEOLCharacters;
                // The two steps resolve the position: Beginning when only that flag is set, End
                // whenever the End flag is set (so End wins if both are), and an empty string if
                // neither is set.
                kwApexSetting.ClaimMarkerPos = _page.ClaimKWIsMarkerStringBeg ? Constants.CLAIM_MARKER_POSITION_BEGINNING : "";
                kwApexSetting.ClaimMarkerPos = _page.ClaimKWIsMarkerStringEnd ? Constants.CLAIM_MARKER_POSITION_END : kwApexSetting.ClaimMarkerPos;
                kwApexSetting.MoreThanOneClaimPerFile = _page.ClaimKWIsMoreThan1ClaimPerFile;
                kwApexSetting.DataKey = _page.ClaimKWDataKey;
                kwApexSetting.DataOffset = _page.ClaimKWDataOffset;
                kwApexSetting.IndexKey = _page.ClaimKWIndexKey;
                kwApexSetting.IndexOffset = _page.ClaimKWIndexOffset;
                kwApexSetting.ClaimMarkerString = _page.ClaimKWMarkerString;
                kwApexSetting.SpoolFolder = _page.ClaimKWSpoolFolder;
            }
        }

        public void SetStatementKWApexValuesFromPage(KWApexSetting kwApexSetting) {
            if (kwApexSetting != null) {
                kwApexSetting.EOLCharacters = _page.StatementKWEOLCharacters;
                // Same resolution as for claims: End wins over Beginning, and neither flag gives
                // an empty string.
                kwApexSetting.ClaimMarkerPos = _page.StatementKWIsMarkerStringBeg ? Constants.CLAIM_MARKER_POSITION_BEGINNING : "";
                kwApexSetting.ClaimMarkerPos = _page.StatementKWIsMarkerStringEnd ? Constants.CLAIM_MARKER_POSITION_END : kwApexSetting.ClaimMarkerPos;
                kwApexSetting.MoreThanOneClaimPerFile = _page.StatementKWIsMoreThan1StatementPerFile;
                kwApexSetting.DataKey = _page.StatementKWDataKey;
                kwApexSetting.DataOffset = _page.StatementKWDataOffset;
                kwApexSetting.IndexKey = _page.StatementKWIndexKey;
                kwApexSetting.IndexOffset = _page.StatementKWIndexOffset;
                kwApexSetting.ClaimMarkerString = _page.StatementKWMarkerString;
                kwApexSetting.SpoolFolder = _page.StatementKWSpoolFolder;
            }
        }

        /// <summary>
        /// Matches the account whose UserId equals the current client's ClientID; SingleOrDefault
        /// throws if two accounts share that UserId. Returns null when Accounts is null or nothing
        /// matches, and Configuration and CurrentClient must be non-null.
        /// </summary>
        public Account GetSelectedAccount() {
            Account matchingAccount = null;
            if (_page.Configuration.Accounts != null) {
                matchingAccount = _page.Configuration.Accounts.Where(x => x.UserId == _page.CurrentClient.ClientID).SingleOrDefault();
            }
            return matchingAccount;
        }

        /// <summary>
        /// Null-safe read that returns null instead of creating General.
        /// </summary>
        public General GetGeneral() {
            General returnGeneral = null;
            if (_page.Configuration != null && _page.Configuration.General != null) {
                returnGeneral = _page.Configuration.General;
            }
            return returnGeneral;
        }

        /// <summary>
        /// Removes the current client's account and its KWApex settings by replacing both lists
        /// with filtered copies. If no account matches, SingleOrDefault yields the default Id, and
        /// settings with that AccountId are removed. A null KWApexSettings list stays null, while
        /// Accounts must be non-null.
        /// </summary>
        public void RemoveCurrentAccountFromConfiguration() {
            if (_page.CurrentClient != null) {
                var accountID = _page.Configuration.Accounts.Where(x => x.UserId == _page.CurrentClient.ClientID).Select(x => x.Id).SingleOrDefault();
                _page.Configuration.KWApexSettings = _page.Configuration.KWApexSettings?.Where(x => x.AccountId != accountID).ToList();
                _page.Configuration.Accounts = _page.Configuration.Accounts.Where(x => x.UserId != _page.CurrentClient.ClientID).ToList();
            }
        }

        /// <summary>
        /// Returns only the first failing check, username before client ID; an empty string means
        /// both fields are present.
        /// </summary>
        public string ValidatePageRequiredFields() {
            var validationErrors = "";
            if (Common.IsNullOrEmpty(_page.Username)) {
                validationErrors = "Username is missing under the \"Accounts\" tab.";
            } else if (Common.IsNullOrEmpty(_page.ClientID)) {
                validationErrors = "Invalid Client ID. Ensure your username and password are correct and a \"Client ID\" value is visible in the \"Accounts\" tab.";
            }
            return validationErrors;
        }

        /// <summary>
        /// Returns the next KWApex Id: 1 for a null configuration or an empty list, otherwise the
        /// maximum plus one, e.g. ids 3 and 5 give 6. As a side effect, a null or empty
        /// KWApexSettings list is replaced by a new empty list.
        /// </summary>
        public int GetNewKWApexSettingsID(ClientConfiguration clientConfig) {
            var newKWSettingsID = 1;
            if (clientConfig != null) {
                if (clientConfig.KWApexSettings != null && clientConfig.KWApexSettings.Count > 0) {
                    newKWSettingsID = clientConfig.KWApexSettings.Select(x => x.Id).Max() + 1;
                } else {
                    clientConfig.KWApexSettings = new List<KWApexSetting>();
                }
            }
            return newKWSettingsID;
        }

        /// <summary>
        /// Fills the page from the shared configuration and does nothing if it is null. The same
        /// selected account drives both account and KWApex fields. With no match, account fields
        /// keep their old values while KWApex fields are reset to defaults.
        /// </summary>
        public void LoadPageValues() {
            if (_page.Configuration != null) {
                var selectedAccount = GetSelectedAccount();
                SetPageAccountValues(selectedAccount);

                var general = GetGeneral();
                SetPageGeneralValues(general);

                SetPageKWApexValues(selectedAccount);
            }
        }

        /// <summary>
        /// Writes the whole in-memory configuration to the fixed path in Constants; nothing is
        /// uploaded.
        /// </summary>
        public void SaveConfigToFile() {
            FileAccess.SaveConfigurationToXMLFile(_page.Configuration, Constants.FILE_PATH_APEX_CONFIG_XML_MY_DOCUMENTS);
        }

        public List<ApexClient> GetClientsFromConfiguration(ClientConfiguration configuration) {
            return DataAccess.GetClientsFromConfiguration(configuration);
        }

        /// <summary>
        /// Shows the button whenever the remote version string differs in any way from the calling
        /// assembly's four-part Version string, including when the remote one is older. A null
        /// result from DataAccess hides it, and errorMessage carries whatever DataAccess reported.
        /// </summary>
        public bool ShowGetUpdatesButton(out string errorMessage) {
            bool btnVisible = false;
            var latestVersion = DataAccess.GetLatestVersion(out errorMessage);
            var currentVersionNum = System.Reflection.Assembly.GetCallingAssembly().GetName().Version.ToString();
            if (latestVersion != null && currentVersionNum != latestVersion.VersionNumber) {
                btnVisible = true;
            }
            return btnVisible;
        }

        /// <summary>
        /// Starts the updater named in Constants from the running executable's directory, then asks
        /// the application to exit.
        /// </summary>
        public void UpdateOneTouch() {
            FileInfo currentFileInfo = new FileInfo(System.Windows.Forms.Application.ExecutablePath);
            var outFile = System.IO.Path.Combine(currentFileInfo.DirectoryName, Constants.UPDATER_EXE);
            System.Diagnostics.Process.Start(outFile);
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Sends only the Accounts list; other configuration sections are not passed.
        /// </summary>
        public bool UploadConfigFile(out List<string> invalidAccounts, out List<string> otherErrors) {
            // Upload changes all the way back to Apex...
            return DataAccess.UploadConfigXML(_page.Configuration.Accounts, out invalidAccounts, out otherErrors);
        }

        /// <summary>
        /// Saves raw XML text through FileAccess, bypassing the in-memory configuration.
        /// </summary>
        public bool UpdateConfigFile(string xmlText) {
            return FileAccess.SaveConfigXML(xmlText);
        }

        /// <summary>
        /// Fetches configuration XML with the given credentials; the result is not applied to the
        /// page here.
        /// </summary>
        public RemoteCallResult GetConfigXML(string username, string password) {
            return DataAccess.GetConfigXML(username, password);
        }
    }
}
