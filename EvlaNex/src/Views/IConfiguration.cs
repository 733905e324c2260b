/*
 * Lets ConfigurationPresenter read and fill the configuration page without knowing its controls.
 * Every member is a property that the page backs with one control, grouped as account settings,
 * claim and statement file settings, and then the KWApex settings for each kind.
 */
using EvlaNex.Containers;

namespace EvlaNex.Views
{
    /// <summary>
    /// The configuration page as ConfigurationPresenter sees it: the configuration it edits and
    /// one member for each field.
    /// </summary>
    public interface IConfiguration
    {
        ClientConfiguration Configuration { get; set; }
        /// <summary>
        /// The client selected on the page; null when none is, which ConfigurationForm treats as a
        /// new account.
        /// </summary>
        ApexClient CurrentClient { get; set; }

        string Username { get; set; }
        string ClientID { get; set; }
        string SessionId { get; set; }
        bool IsDefaultAccount { get; set; }
        string BrowserPath { get; set; }

        bool ClaimDeleteAfterUpload { get; set; }
        string ClaimFileLocation { get; set; }
        /// <summary>
        /// File types are numbers, the index of the page's choice, which Send compares with the
        /// KWApex code number.
        /// </summary>
        int ClaimFileType { get; set; }
        bool StatementDeleteAfterUpload { get; set; }
        string StatementFileLocation { get; set; }
        int StatementFileType { get; set; }

        /// <summary>
        /// KWApex fields stay text as typed, offsets and end-of-line codes included, and reach the
        /// presenter unparsed.
        /// </summary>
        string ClaimKWEOLCharacters { get; set; }
        bool ClaimKWIsMarkerStringBeg { get; set; }
        bool ClaimKWIsMarkerStringEnd { get; set; }
        bool ClaimKWIsMoreThan1ClaimPerFile { get; set; }
        string ClaimKWDataKey { get; set; }
        string ClaimKWDataOffset { get; set; }
        string ClaimKWIndexKey { get; set; }
        string ClaimKWIndexOffset { get; set; }
        string ClaimKWMarkerString { get; set; }
        string ClaimKWSpoolFolder { get; set; }

        string StatementKWEOLCharacters { get; set; }
        bool StatementKWIsMarkerStringBeg { get; set; }
        bool StatementKWIsMarkerStringEnd { get; set; }
        bool StatementKWIsMoreThan1StatementPerFile { get; set; }
        string StatementKWDataKey { get; set; }
        string StatementKWDataOffset { get; set; }
        string StatementKWIndexKey { get; set; }
        string StatementKWIndexOffset { get; set; }
        string StatementKWMarkerString { get; set; }
        string StatementKWSpoolFolder { get; set; }
    }
}
