using System.Collections.Generic;

namespace EvlaNex.Containers
{
    /// <summary>
    /// The accounts configuration kept in the XML file in My Documents and on the service.
    /// </summary>
    public class ClientConfiguration
    {
        public List<Account> Accounts { get; set; } = new List<Account>();
        public List<KWApexSetting> KWApexSettings { get; set; } = new List<KWApexSetting>();
        public General General { get; set; }
    }
}
