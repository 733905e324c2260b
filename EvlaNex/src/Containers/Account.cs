using _1TouchUtil;

namespace EvlaNex.Containers
{
    /// <summary>
    /// One service account: its claim fields, its statement fields (S prefix) and its login state.
    /// </summary>
    public class Account
    {
        public int Id { get; set; }
        public string UserId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string SessionId { get; set; }
        public bool IsDefault { get; set; }
        public bool DeleteWhenDone { get; set; }
        public string FileLocation { get; set; }
        public int FileTypeT { get; set; }
        public bool SDeleteWhenDone { get; set; }
        public string SFileLocation { get; set; }
        public int SFileTypeT { get; set; }
        public TokenInfo TokenInfo { get; set; }
        public string OnetouchVersion { get; set; }
    }
}
