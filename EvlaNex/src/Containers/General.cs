/*
 * Settings for the whole configuration: an alternative browser path and a version number.
 */
namespace EvlaNex.Containers
{
    public class General
    {
        public string AlternativeBrowserPath { get; set; }
        public int Version { get; set; }
    }
}
