/*
 * Pairs a built page URL with the outcome of the remote call that produced it.
 */
using _1TouchUtil;

namespace EvlaNex.Containers
{
    public class GetUrlResult
    {
        public RemoteCallResult Result { get; set; }
        public string Url { get; set; }
    }
}
