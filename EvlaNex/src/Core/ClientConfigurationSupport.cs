/*
 * Unmarks every account as default so a caller can then mark exactly one; a null configuration or
 * account list is ignored.
 */
using EvlaNex.Containers;

namespace EvlaNex.Core
{
    public static class ClientConfigurationSupport
    {
        public static void ClearDefaultAccount(ClientConfiguration configuration)
        {
            if (configuration != null && configuration.Accounts != null)
            {
                foreach (var account in configuration.Accounts)
                {
                    account.IsDefault = false;
                }
            }
        }
    }
}
