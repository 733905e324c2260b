/*
 * Builds a tabbed Windows Forms page whose controls are the storage behind every IConfiguration
 * property, so ConfigurationPresenter reads and writes the page only through those properties. The
 * constructor lays out the Accounts, Claims, Statements and General tabs and fills the client list
 * from Configuration, but loads field values only on the Load event. Retrieving, saving and
 * removing follow one order: change the configuration through the presenter, write the file,
 * rebuild the client list with the right selection, then reload the page. Picking another client
 * in the list reloads the page from that account.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EvlaNex.Containers;
using EvlaNex.Core;
using EvlaNex.Presenters;
using EvlaNex.Views;
using FileAccess = EvlaNex.Repositories.FileAccess;

namespace OneTouch
{
    /// <summary>
    /// The configuration page: the accounts, their claim and statement files and KWApex settings,
    /// and the general settings.
    /// </summary>
    public class ConfigurationForm : Form, IConfiguration
    {
        /// <summary>
        /// Created with this form as its view, so it reaches the fields only through the
        /// IConfiguration properties below.
        /// </summary>
        private readonly ConfigurationPresenter _presenter;
        /// <summary>
        /// Items are ApexClient objects shown by their ClientName; the selected one is
        /// CurrentClient.
        /// </summary>
        private readonly ComboBox _clientList = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "ClientName", Width = 320 };
        private readonly TextBox _username;
        private readonly TextBox _password;
        private readonly TextBox _clientId;
        private readonly TextBox _sessionId;
        private readonly CheckBox _isDefault;
        private readonly TextBox _browserPath;
        private readonly FileFields _claims;
        private readonly FileFields _statements;
        /// <summary>
        /// Hidden until the Load event asks the presenter whether an update is offered.
        /// </summary>
        private readonly Button _getUpdates = MainForm.NewButton("Get Updates", null);
        /// <summary>
        /// The wait window shown while the configuration is fetched; passed by ref so the helper
        /// can create and clear it.
        /// </summary>
        private PleaseWait _waiter;

        public ConfigurationForm(ClientConfiguration configuration, ApexClient currentClient)
        {
            _presenter = new ConfigurationPresenter(this);
            // Set before ShowClients, which builds the client list from it; SaveConfiguration
            // replaces a null one with a new configuration.
            Configuration = configuration;
            Text = "Configuration";
            Width = 560;
            Height = 600;
            var tabs = new TabControl { Dock = DockStyle.Fill };
            var accounts = AddTab(tabs, "Accounts");
            AddRow(accounts, "Client", _clientList);
            _username = AddText(accounts, "Username");
            _password = AddText(accounts, "Password");
            _password.UseSystemPasswordChar = true;
            // The password is read from the box at click time and is handed only to
            // RetrieveConfiguration.
            accounts.Controls.Add(MainForm.NewButton("Get configuration", (s, e) => RetrieveConfiguration(_password.Text)));
            // An empty label fills the second column, so the rows after the button keep labels on
            // the left and fields on the right.
            accounts.Controls.Add(new Label());
            _clientId = AddText(accounts, "Client ID");
            // Client ID and Session ID are read-only on the page; only presenter calls change
            // them.
            _clientId.ReadOnly = true;
            _sessionId = AddText(accounts, "Session ID");
            _sessionId.ReadOnly = true;
            _isDefault = AddCheck(accounts, "Default account");
            accounts.Controls.Add(MainForm.NewButton("Remove account", (s, e) => RemoveAccount()));
            // Both file tabs get the same fields; the kind word changes only the label of the
            // more-than-one checkbox.
            _claims = new FileFields(AddTab(tabs, "Claims"), "claim");
            _statements = new FileFields(AddTab(tabs, "Statements"), "statement");
            _browserPath = AddText(AddTab(tabs, "General"), "Alternative browser path");
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            buttons.Controls.Add(MainForm.NewButton("Save", (s, e) => SaveConfiguration()));
            // Starts the update through the presenter; MainForm checks after this dialog closes
            // whether its window is gone.
            _getUpdates.Click += (s, e) => _presenter.UpdateOneTouch();
            _getUpdates.Visible = false;
            buttons.Controls.Add(_getUpdates);
            Controls.Add(tabs);
            Controls.Add(buttons);
            // The list is filled before SelectedIndexChanged is wired, so this first selection
            // does not load the page; the Load handler does.
            ShowClients(currentClient);
            _clientList.SelectedIndexChanged += (s, e) => LoadPage();
            // Field values load only when the form is about to show, after every control exists.
            Load += (s, e) =>
            {
                LoadPage();
                string errorMessage;
                // Only the yes or no answer sets the button's visibility; the message is not
                // shown.
                _getUpdates.Visible = _presenter.ShowGetUpdatesButton(out errorMessage);
            };
        }

        public ClientConfiguration Configuration { get; set; }
        /// <summary>
        /// Reads the selection, so it is null when nothing is picked and the page describes a new
        /// account.
        /// </summary>
        public ApexClient CurrentClient { get { return _clientList.SelectedItem as ApexClient; } set { _clientList.SelectedItem = value; } }
        public string Username { get { return _username.Text; } set { _username.Text = value; } }
        public string ClientID { get { return _clientId.Text; } set { _clientId.Text = value; } }
        public string SessionId { get { return _sessionId.Text; } set { _sessionId.Text = value; } }
        public bool IsDefaultAccount { get { return _isDefault.Checked; } set { _isDefault.Checked = value; } }
        public string BrowserPath { get { return _browserPath.Text; } set { _browserPath.Text = value; } }

        public bool ClaimDeleteAfterUpload { get { return _claims.DeleteAfterUpload.Checked; } set { _claims.DeleteAfterUpload.Checked = value; } }
        public string ClaimFileLocation { get { return _claims.FileLocation.Text; } set { _claims.FileLocation.Text = value; } }
        /// <summary>
        /// The file type is the list index, so a stored value other than -1, 0 or 1 makes ComboBox
        /// throw when it is shown.
        /// </summary>
        public int ClaimFileType { get { return _claims.FileType.SelectedIndex; } set { _claims.FileType.SelectedIndex = value; } }
        public bool StatementDeleteAfterUpload { get { return _statements.DeleteAfterUpload.Checked; } set { _statements.DeleteAfterUpload.Checked = value; } }
        public string StatementFileLocation { get { return _statements.FileLocation.Text; } set { _statements.FileLocation.Text = value; } }
        public int StatementFileType { get { return _statements.FileType.SelectedIndex; } set { _statements.FileType.SelectedIndex = value; } }

        public string ClaimKWEOLCharacters { get { return _claims.EOLCharacters.Text; } set { _claims.EOLCharacters.Text = value; } }
        public bool ClaimKWIsMarkerStringBeg { get { return _claims.MarkerStringBeg.Checked; } set { _claims.MarkerStringBeg.Checked = value; } }
        public bool ClaimKWIsMarkerStringEnd { get { return _claims.MarkerStringEnd.Checked; } set { _claims.MarkerStringEnd.Checked = value; } }
        public bool ClaimKWIsMoreThan1ClaimPerFile { get { return _claims.MoreThanOnePerFile.Checked; } set { _claims.MoreThanOnePerFile.Checked = value; } }
        public string ClaimKWDataKey { get { return _claims.DataKey.Text; } set { _claims.DataKey.Text = value; } }
        public string ClaimKWDataOffset { get { return _claims.DataOffset.Text; } set { _claims.DataOffset.Text = value; } }
        public string ClaimKWIndexKey { get { return _claims.IndexKey.Text; } set { _claims.IndexKey.Text = value; } }
        public string ClaimKWIndexOffset { get { return _claims.IndexOffset.Text; } set { _claims.IndexOffset.Text = value; } }
        public string ClaimKWMarkerString { get { return _claims.MarkerString.Text; } set { _claims.MarkerString.Text = value; } }
        public string ClaimKWSpoolFolder { get { return _claims.SpoolFolder.Text; } set { _claims.SpoolFolder.Text = value; } }

        public string StatementKWEOLCharacters { get { return _statements.EOLCharacters.Text; } set { _statements.EOLCharacters.Text = value; } }
        public bool StatementKWIsMarkerStringBeg { get { return _statements.MarkerStringBeg.Checked; } set { _statements.MarkerStringBeg.Checked = value; } }
        public bool StatementKWIsMarkerStringEnd { get { return _statements.MarkerStringEnd.Checked; } set { _statements.MarkerStringEnd.Checked = value; } }
        public bool StatementKWIsMoreThan1StatementPerFile { get { return _statements.MoreThanOnePerFile.Checked; } set { _statements.MoreThanOnePerFile.Checked = value; } }
        public string StatementKWDataKey { get { return _statements.DataKey.Text; } set { _statements.DataKey.Text = value; } }
        public string StatementKWDataOffset { get { return _statements.DataOffset.Text; } set { _statements.DataOffset.Text = value; } }
        public string StatementKWIndexKey { get { return _statements.IndexKey.Text; } set { _statements.IndexKey.Text = value; } }
        public string StatementKWIndexOffset { get { return _statements.IndexOffset.Text; } set { _statements.IndexOffset.Text = value; } }
        public string StatementKWMarkerString { get { return _statements.MarkerString.Text; } set { _statements.MarkerString.Text = value; } }
        public string StatementKWSpoolFolder { get { return _statements.SpoolFolder.Text; } set { _statements.SpoolFolder.Text = value; } }

        /// <summary>
        /// Replaces the configuration file with the one the service keeps for this user, then
        /// shows that user's account.
        /// </summary>
        public void RetrieveConfiguration(string password)
        {
            // The name is read before the wait window and used after the download to find the
            // matching client.
            var username = Username;
            OneTouchUtil.ShowWaiter(this, ref _waiter);
            var result = _presenter.GetConfigXML(username, password);
            // The waiter is hidden before the result is checked, on success and failure alike.
            OneTouchUtil.HideWaiter(this, ref _waiter);
            if (!result.Success)
            {
                OneTouchUtil.DisplayErrorMessageBox(this, result.ErrorMessage);
                return;
            }
            // The downloaded XML replaces the file, and the page then works from the copy reread
            // from that file rather than from the downloaded text.
            _presenter.UpdateConfigFile(result.ConfigurationXml);
            Configuration = FileAccess.GetClientConfigurationFromFile(Constants.FILE_PATH_APEX_CONFIG_XML_MY_DOCUMENTS);
            // The account is found by a UserName equal to the typed name; if none matches, the
            // list is left with no selection.
            var client = _presenter.GetClientsFromConfiguration(Configuration).FirstOrDefault(x => x.UserName == username);
            ShowClients(client);
            // Loaded explicitly because selecting through ShowClients raises SelectedIndexChanged
            // only when the index actually changes.
            LoadPage();
            // Runs after LoadPage so these two values win over whatever it loaded; with no client
            // the id is blank.
            _presenter.SetPageUsernameAndClientId(username, client == null ? "" : client.ClientID);
        }

        /// <summary>
        /// Stores the page on the selected account, or on a new one with the next Id, then saves the
        /// file and uploads it for each account.
        /// </summary>
        public void SaveConfiguration()
        {
            // An empty string means every required field is filled; any other text is the message
            // shown.
            var validationErrors = _presenter.ValidatePageRequiredFields();
            if (validationErrors != "")
            {
                OneTouchUtil.DisplayErrorMessageBox(this, validationErrors, "Configuration");
                return;
            }
            Configuration = Configuration ?? new ClientConfiguration();
            // With no client selected the page describes a new account; the presenter can also
            // return no account for the selected client.
            var account = CurrentClient == null ? null : _presenter.GetSelectedAccount();
            if (account == null)
            {
                // New Ids continue from the largest: Ids 1 and 3 give 4, and an empty list gives 0
                // + 1 = 1 through DefaultIfEmpty.
                account = new Account { Id = Configuration.Accounts.Select(x => x.Id).DefaultIfEmpty(0).Max() + 1 };
                Configuration.Accounts.Add(account);
            }
            // Page values are copied into the account before the file is written.
            _presenter.SetConfigurationFromPage(account);
            _presenter.SaveConfigToFile();
            // The saved account, including a newly added one, is reselected by comparing ClientID
            // with its UserId.
            ShowClients(_presenter.GetClientsFromConfiguration(Configuration).FirstOrDefault(x => x.ClientID == account.UserId));
            List<string> invalidAccounts, otherErrors;
            // The upload runs after the local save, so a failed upload leaves the file saved and
            // only reports the refused accounts and any other errors.
            if (!_presenter.UploadConfigFile(out invalidAccounts, out otherErrors))
            {
                OneTouchUtil.DisplayUploadErrors(this, invalidAccounts, otherErrors);
            }
        }

        public void RemoveAccount()
        {
            // With nothing selected there is no account to remove.
            if (CurrentClient == null)
            {
                return;
            }
            // The removal is written to the file at once, without a Save click and without an
            // upload.
            _presenter.RemoveCurrentAccountFromConfiguration();
            _presenter.SaveConfigToFile();
            // The first remaining client becomes selected, or none when the last account was
            // removed.
            ShowClients(_presenter.GetClientsFromConfiguration(Configuration).FirstOrDefault());
            LoadPage();
        }

        /// <summary>
        /// With no client picked, the page shows the default KWApex values of a new account.
        /// </summary>
        private void LoadPage()
        {
            if (CurrentClient != null)
            {
                _presenter.LoadPageValues();
            }
            else
            {
                _presenter.SetPageKWApexValues(null);
            }
        }

        private void ShowClients(ApexClient current)
        {
            // Clearing and refilling the items drops the selection, so it is set again below.
            _clientList.Items.Clear();
            _clientList.Items.AddRange(_presenter.GetClientsFromConfiguration(Configuration).ToArray());
            // Matching by ClientID finds the equal client among the refilled items even when
            // current is a different object; a null current selects nothing.
            _clientList.SelectedItem = _clientList.Items.Cast<ApexClient>().FirstOrDefault(x => current != null && x.ClientID == current.ClientID);
        }

        /// <summary>
        /// Internal so AccountPopupUI builds its rows the same way; with two columns, cells fill in
        /// order, label then control.
        /// </summary>
        internal static TableLayoutPanel NewPanel()
        {
            return new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(6) };
        }

        /// <summary>
        /// The label takes the first column and the control the second; adding a lone control
        /// anywhere shifts every later row by one cell.
        /// </summary>
        internal static void AddRow(TableLayoutPanel panel, string label, Control control)
        {
            panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            panel.Controls.Add(control);
        }

        /// <summary>
        /// Each tab holds one panel, returned so that rows can be added to it.
        /// </summary>
        private static TableLayoutPanel AddTab(TabControl tabs, string name)
        {
            var panel = NewPanel();
            var page = new TabPage(name);
            page.Controls.Add(panel);
            tabs.TabPages.Add(page);
            return panel;
        }

        private static TextBox AddText(TableLayoutPanel panel, string label)
        {
            var box = new TextBox { Width = 320 };
            AddRow(panel, label, box);
            return box;
        }

        private static CheckBox AddCheck(TableLayoutPanel panel, string label)
        {
            var box = new CheckBox { Text = label, AutoSize = true };
            // The empty label keeps the checkbox in the control column; the checkbox carries its
            // own text.
            AddRow(panel, "", box);
            return box;
        }

        /// <summary>
        /// The fields of one tab, claims or statements: where the files are and how KWApex reads
        /// the spool files.
        /// </summary>
        private class FileFields
        {
            /// <summary>
            /// Public so that the form's properties can map straight onto these controls.
            /// </summary>
            public readonly CheckBox DeleteAfterUpload;
            public readonly TextBox FileLocation;
            public readonly ComboBox FileType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
            public readonly TextBox SpoolFolder;
            public readonly TextBox EOLCharacters;
            public readonly TextBox MarkerString;
            public readonly CheckBox MarkerStringBeg;
            public readonly CheckBox MarkerStringEnd;
            public readonly CheckBox MoreThanOnePerFile;
            public readonly TextBox IndexKey;
            public readonly TextBox IndexOffset;
            public readonly TextBox DataKey;
            public readonly TextBox DataOffset;

            /// <summary>
            /// Adds the rows in order to the given tab's panel; the order here is the order on
            /// screen.
            /// </summary>
            public FileFields(TableLayoutPanel panel, string kind)
            {
                DeleteAfterUpload = AddCheck(panel, "Delete after upload");
                FileLocation = AddText(panel, "File location");
                // The index is the stored file type: 0 plain files, 1 (FILE_TYPE_KWAPEX) KWApex.
                FileType.Items.AddRange(new object[] { "Plain files", "KWApex spool files" });
                FileType.SelectedIndex = 0;
                AddRow(panel, "File type", FileType);
                SpoolFolder = AddText(panel, "KWApex spool folder");
                EOLCharacters = AddText(panel, "End of line characters");
                MarkerString = AddText(panel, "Marker string");
                MarkerStringBeg = AddCheck(panel, "Marker string at the beginning");
                MarkerStringEnd = AddCheck(panel, "Marker string at the end");
                MoreThanOnePerFile = AddCheck(panel, "More than one " + kind + " per file");
                IndexKey = AddText(panel, "Index key");
                IndexOffset = AddText(panel, "Index offset");
                DataKey = AddText(panel, "Data key");
                DataOffset = AddText(panel, "Data offset");
            }
        }
    }
}
