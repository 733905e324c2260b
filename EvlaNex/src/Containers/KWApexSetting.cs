namespace EvlaNex.Containers
{
    /// <summary>
    /// How the spool files of one account and file type (claim or statement) become KWApex text.
    /// </summary>
    public class KWApexSetting
    {
        public int Id { get; set; }
        public int AccountId { get; set; }
        public string FileType { get; set; }
        public string EOLCharacters { get; set; }
        public string ClaimMarkerPos { get; set; }
        public string ClaimMarkerString { get; set; }
        public bool MoreThanOneClaimPerFile { get; set; }
        public string DataKey { get; set; }
        public string DataOffset { get; set; }
        public string IndexKey { get; set; }
        public string IndexOffset { get; set; }
        public string SpoolFolder { get; set; }
    }
}
