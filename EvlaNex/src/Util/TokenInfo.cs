using System;
using System.Security.Cryptography;
using System.Text;

namespace _1TouchUtil
{
    /// <summary>
    /// An account's service token, kept in the configuration XML protected for the current user.
    /// </summary>
    public class TokenInfo
    {
        public TokenInfo()
        {
        }

        public TokenInfo(string token)
        {
            Token = string.IsNullOrWhiteSpace(token) ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// The stored (protected) form; blank for a blank token.
        /// </summary>
        public string Token { get; set; }

        public string Decrypt()
        {
            return string.IsNullOrWhiteSpace(Token) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Token), null, DataProtectionScope.CurrentUser));
        }
    }
}
