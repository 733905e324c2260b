/*
 * Shows the client list read from the configuration file and runs one of three actions for the
 * selected account through OneTouchPresenter, which fills Configuration, Clients and CurrentClient
 * through IOneTouch. An action may first obtain a token by asking for the password. It then builds
 * a login or tracking page URL under a refreshed session and hands it, with the browser path, to
 * the presenter. When a token or session id changed, the whole configuration is saved and
 * uploaded. The configuration page is modal, and the list is reread from the file once it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EvlaNex.Containers;
using EvlaNex.Core;
using EvlaNex.Presenters;
using EvlaNex.Views;
using _1TouchUtil;

namespace OneTouch
{
    /// <summary>
    /// The main window: pick a client, then send its claims or statements or only log in.
    /// </summary>
    public class MainForm : Form, IOneTouch
    {
        private readonly OneTouchPresenter _presenter;
        private readonly ComboBox _clientList = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "ClientName", Width = 420 };
        /// <summary>
        /// Kept alongside the combo box items so the list given by the presenter can be read back
        /// unchanged.
        /// </summary>
        private List<ApexClient> _clients;
        private PleaseWait _waiter;

        public MainForm()
        {
            _presenter = new OneTouchPresenter(this);
            Text = "OneTouch";
            ClientSize = new Size(560, 110);
            Controls.Add(new Label { Text = "Client", AutoSize = true, Location = new Point(10, 10) });
            _clientList.Location = new Point(10, 30);
            Controls.Add(_clientList);
            var buttons = new FlowLayoutPanel { Location = new Point(6, 65), Size = new Size(550, 40) };
            buttons.Controls.Add(NewButton("Send Claims", (s, e) => RunAction(OneTouchAction.SEND_CLAIMS)));
            buttons.Controls.Add(NewButton("Send Statements", (s, e) => RunAction(OneTouchAction.SEND_STATEMENTS)));
            buttons.Controls.Add(NewButton("Login Only", (s, e) => RunAction(OneTouchAction.LOGIN_ONLY)));
            buttons.Controls.Add(NewButton("Configuration", (s, e) => OpenConfiguration()));
            Controls.Add(buttons);
            // Reading waits for Load, so the presenter fills a fully built window.
            Load += (s, e) => LoadConfigurationFromFile();
        }

        public ClientConfiguration Configuration { get; set; }

        public List<ApexClient> Clients
        {
            get { return _clients; }
            set
            {
                _clients = value;
                _clientList.Items.Clear();
                // The value must not be null; replacing the items drops the previous selection.
                _clientList.Items.AddRange(value.ToArray());
            }
        }

        public ApexClient CurrentClient
        {
            get { return _clientList.SelectedItem as ApexClient; }
            set { _clientList.SelectedItem = value; }
        }

        public void LoadConfigurationFromFile()
        {
            var configuration = _presenter.GetClientConfigurationFromFile(Constants.FILE_PATH_APEX_CONFIG_XML_MY_DOCUMENTS);
            _presenter.LoadConfiguration(configuration, _presenter.GetClients(configuration));
        }

        /// <summary>
        /// A missing or refused token asks for the password and the action runs again; a new token
        /// or session id is then saved and uploaded.
        /// </summary>
        public void RunAction(OneTouchAction action)
        {
            OneTouchUtil.ShowWaiter(this, ref _waiter);
            try
            {
                var account = _presenter.GetSelectedAccount();
                // The session id before any action, compared afterwards to see whether it was
                // renewed or cleared.
                var sessionId = account.SessionId;
                var tokenUpdated = false;
                RemoteCallResult result = null;
                // No stored token means the password is asked for before the action, through
                // UpdateToken.
                if (account.TokenInfo == null || string.IsNullOrWhiteSpace(account.TokenInfo.Token))
                {
                    result = OneTouchUtil.UpdateToken(account, this);
                    tokenUpdated = result.Success;
                }
                // result is null when a token already existed; a failed token update skips the
                // action, and its failure is shown below.
                if (result == null || result.Success)
                {
                    result = FireAction(action, account);
                }
                // Either code asks for the password once more and repeats the action only if a new
                // token was obtained; a first token update that failed with one of these codes
                // also reaches this step.
                if (result.ResultCode == RemoteCallResultCode.InstallRequired || result.ResultCode == RemoteCallResultCode.TokenError)
                {
                    result = OneTouchUtil.UpdateToken(account, this);
                    tokenUpdated = result.Success;
                    result = tokenUpdated ? FireAction(action, account) : result;
                }
                // Saving and uploading happen only when something worth keeping changed, such as a
                // session id renewed by CallWithSessionRefresh or blanked by Login Only.
                if (tokenUpdated || account.SessionId != sessionId)
                {
                    List<string> invalidAccounts, otherErrors;
                    if (!_presenter.SaveConfiguration(Configuration, out invalidAccounts, out otherErrors))
                    {
                        OneTouchUtil.DisplayUploadErrors(this, invalidAccounts, otherErrors);
                    }
                }
                if (!result.Success)
                {
                    OneTouchUtil.DisplayErrorMessageBox(this, result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                OneTouchUtil.DisplayErrorMessageBox(this, ex.Message);
            }
            finally
            {
                // The wait window is hidden on every path, including after an exception.
                OneTouchUtil.HideWaiter(this, ref _waiter);
            }
        }

        /// <summary>
        /// Login only starts from a blank session id, so the login page gets a fresh one.
        /// </summary>
        private RemoteCallResult FireAction(OneTouchAction action, Account account)
        {
            if (action == OneTouchAction.LOGIN_ONLY)
            {
                account.SessionId = "";
            }
            // The delegate runs inside the presenter's FireAction, and the URL is built from
            // whatever session id the refresh supplies, so a renewed session is the one in the
            // URL.
            return _presenter.FireAction(action, _presenter.GetBrowserExePath(), () =>
            {
                var url = new GetUrlResult();
                url.Result = _presenter.CallWithSessionRefresh(account, sessionId =>
                {
                    url.Url = action == OneTouchAction.LOGIN_ONLY ? _presenter.GetLoginUrl(sessionId) : _presenter.GetTrackPageUrl(sessionId, action == OneTouchAction.SEND_CLAIMS);
                    var built = new RemoteCallResult();
                    // Building the URL never fails here, so url.Result carries only the outcome of
                    // the session refresh.
                    built.SetSuccess();
                    return built;
                });
                return url;
            });
        }

        private void OpenConfiguration()
        {
            using (var page = new ConfigurationForm(Configuration, CurrentClient))
            {
                page.ShowDialog(this);
            }
            // Get Updates closes the program, but under Mono its Application.Exit ends only the
            // page's own loop and leaves the process waiting with no window: end it.
            if (IsDisposed || !Visible)
            {
                Environment.Exit(0);
            }
            // Reloading picks up any save, retrieval or removal made on the page.
            LoadConfigurationFromFile();
        }

        /// <summary>
        /// click may be null, as for Get Updates, whose handler is attached later; adding a null
        /// handler does nothing.
        /// </summary>
        internal static Button NewButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }
    }
}
