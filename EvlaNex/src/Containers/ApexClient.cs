namespace EvlaNex.Containers
{
    /// <summary>
    /// An account as the windows list it: ClientName is "ClientID | Username".
    /// </summary>
    public class ApexClient
    {
        public string ClientID { get; set; }
        public string ClientName { get; set; }
        public string UserName { get; set; }
    }
}
