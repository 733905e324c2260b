using System.Collections.Generic;
using EvlaNex.Containers;

namespace EvlaNex.Views
{
    /// <summary>
    /// The main window as OneTouchPresenter sees it.
    /// </summary>
    public interface IOneTouch
    {
        ClientConfiguration Configuration { get; set; }
        List<ApexClient> Clients { get; set; }
        ApexClient CurrentClient { get; set; }
    }
}
