/*
 * Static WinForms helpers that dim a form behind a busy window, re-prompt for a password until a
 * token request succeeds or the user gives up, and show error message boxes. UpdateToken loops a
 * dialog and hands each answer to HandleTokenUpdateResult, whose done flag decides whether to ask
 * again. Failures reach the user through DisplayErrorMessageBox. ShowWaiter and HideWaiter share
 * state only through the caller's ref variable, so they should be called as a pair on the same
 * variable.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using EvlaNex.Repositories;
using System.Text;
using _1TouchUtil;
using EvlaNex.Containers;

namespace OneTouch
{
    public static class OneTouchUtil
    {
        /// <summary>
        /// Creates the waiter only when the ref is null, so repeated calls reuse one instance. The
        /// position is offset from the parent's top-left corner: a parent at (100, 50) gives (130,
        /// 220).
        /// </summary>
        public static void ShowWaiter(Form parentForm, ref PleaseWait waiter)
        {
            if (waiter == null)
            {
                waiter = new PleaseWait();
                waiter.LeftLocation = parentForm.Location.X + 30;
                waiter.TopLocation = parentForm.Location.Y + 170;
            }
            waiter.Show();
            waiter.SetLocation();
            waiter.Invalidate();
            parentForm.Opacity = .75;
            // Pumps pending window messages so the waiter and the dimmed parent repaint before the
            // caller continues.
            Application.DoEvents();
        }
        /// <summary>
        /// Nulls the ref after disposing, so the next ShowWaiter builds a fresh waiter. Opacity is
        /// restored even when no waiter was shown.
        /// </summary>
        public static void HideWaiter(Form parentForm, ref PleaseWait waiter)
        {
            if (waiter != null)
            {
                waiter.Close();
                waiter.Dispose();
                waiter = null;
            }
            parentForm.Opacity = 1;
        }
        /// <summary>
        /// Returns the result of the last dialog round. That is either a successful token call or a
        /// local error when the dialog was left without OK. The loop always runs at least once, so
        /// the result is never left null.
        /// </summary>
        public static RemoteCallResult UpdateToken(Account account, IWin32Window owner)
        {
            RemoteCallResult result = null;
            using (AccountPopupUI enterCredentials = new AccountPopupUI())
            {
                enterCredentials.PasswordOnly();
                enterCredentials.UserName = account.Username;
                bool done = false;
                while (!done)
                {
                    enterCredentials.StartPosition = FormStartPosition.CenterParent;
                    DialogResult dialogResult = enterCredentials.ShowDialog(owner);
                    result = HandleTokenUpdateResult(account, owner, dialogResult, enterCredentials.UserName, enterCredentials.Password, out done);
                }
            }
            return result;
        }
        /// <summary>
        /// Sets done to true only on a successful call with a non-blank token or on a non-OK dialog
        /// result. Bad credentials, server errors and blank tokens show a message and leave done
        /// false, so UpdateToken reopens the dialog.
        /// </summary>
        public static RemoteCallResult HandleTokenUpdateResult(Account account, IWin32Window owner, DialogResult dialogresult, string username, string password, out bool done)
        {
            RemoteCallResult result = new RemoteCallResult();
            done = false;
            if (dialogresult == DialogResult.OK)
            {
                result = AuthenticationSupport.GetToken(username, password);
                if (result.Success)
                {
                    var tokenInfo = new TokenInfo(result.Token);
                    // A successful call can still yield a blank token. This is reported as an
                    // error and retried instead of being stored on the account.
                    if (string.IsNullOrWhiteSpace(tokenInfo.Token))
                    {
                        result.SetLocalError("An internal error occurred.");
                        DisplayErrorMessageBox(owner, result.ErrorMessage, "Error");
                    }
                    else
                    {
                        account.TokenInfo = tokenInfo;
                        done = true;
                    }
                }
                else if (result.ResultCode == RemoteCallResultCode.Unauthorized)
                {
                    DisplayBadCredentials(owner, result.ErrorMessage);
                }
                else
                {
                    DisplayErrorMessageBox(owner, result.ErrorMessage, "Error");
                }
            }
            else
            {
                // Cancel, close or any other non-OK result ends the loop with a local error
                // instead of retrying.
                result.SetLocalError("Token was not updated");
                done = true;
            }
            return result;
        }
        public static void DisplayUploadErrors(IWin32Window owner, List<string> invalidAccounts, List<string> otherErrors)
        {
            // The header sentence is included even when invalidAccounts is empty, for example when
            // only otherErrors are given.
            StringBuilder message = new StringBuilder("Username and/or password is invalid for the following accounts. Click the Login Only button for each account below to correct this.");
            if (invalidAccounts != null && invalidAccounts.Count > 0)
            {
                // The prefix becomes a comma after the first name, so ["a", "b"] renders as
                // "Invalid accounts: a, b".
                string invalidString = "Invalid accounts: ";
                message.AppendLine();
                message.AppendLine();
                foreach (string userName in invalidAccounts)
                {
                    message.Append(invalidString);
                    message.Append(userName);
                    invalidString = ", ";
                }
            }
            if (otherErrors != null && otherErrors.Count > 0)
            {
                message.AppendLine();
                message.AppendLine();
                message.Append("Other errors: ");
                foreach (string anotherError in otherErrors)
                {
                    message.AppendLine();
                    message.Append("* ");
                    message.Append(anotherError);
                }
            }
            DisplayErrorMessageBox(owner, message.ToString(), "Upload Error");
        }
        /// <summary>
        /// A null owner falls back to the ownerless MessageBox overload.
        /// </summary>
        public static void DisplayErrorMessageBox(IWin32Window owner, string message, string caption = "Error")
        {
            if (owner == null)
            {
                MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                MessageBox.Show(owner, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        public static void DisplayBadCredentials(IWin32Window owner, string message)
        {
            DisplayErrorMessageBox(owner, message, "Authentication Error");
        }
    }
}
