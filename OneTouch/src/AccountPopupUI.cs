/*
 * A small modal dialog built with the configuration page's panel helpers, whose OK and Cancel
 * buttons close it with the matching DialogResult.
 */
using System.Windows.Forms;

namespace OneTouch
{
    /// <summary>
    /// Asks for an account's username and password.
    /// </summary>
    public class AccountPopupUI : Form
    {
        private readonly TextBox _userName = new TextBox { Width = 200 };
        /// <summary>
        /// The password box masks its text and is read only through Password, which has no setter.
        /// </summary>
        private readonly TextBox _password = new TextBox { Width = 200, UseSystemPasswordChar = true };

        public AccountPopupUI()
        {
            Text = "Account";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var panel = ConfigurationForm.NewPanel();
            ConfigurationForm.AddRow(panel, "Username", _userName);
            ConfigurationForm.AddRow(panel, "Password", _password);
            // A button's DialogResult closes a modal form with that result when clicked, so no
            // click handlers are needed.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            panel.Controls.Add(ok);
            panel.Controls.Add(cancel);
            // Enter presses OK and Escape presses Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(panel);
        }

        public string UserName
        {
            get { return _userName.Text; }
            set { _userName.Text = value; }
        }

        public string Password
        {
            get { return _password.Text; }
        }

        /// <summary>
        /// Set UserName first: the name stays shown but cannot be edited, so only the password is
        /// asked for.
        /// </summary>
        public void PasswordOnly()
        {
            _userName.ReadOnly = true;
            Text = "Enter your password";
        }
    }
}
