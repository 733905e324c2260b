/*
 * Holds the version number read from the latest version XML.
 */
namespace EvlaNex.Containers
{
    public class LatestVersion
    {
        public string VersionNumber { get; set; }
    }
}
