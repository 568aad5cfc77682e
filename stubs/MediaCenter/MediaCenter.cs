// Plain stand-in for Windows Media Center's Microsoft.MediaCenter namespace (Microsoft.MediaCenter.dll),
// which can't be had here: only the members the add-in (015) calls. It renders nothing.
using System;

namespace Microsoft.MediaCenter
{
    public enum PageId { ExtensibilityUrl }

    /// <summary>The host's environment. NavigateToPage hands the page to whoever hosts the add-in.</summary>
    public class MediaCenterEnvironment
    {
        public MediaCenterEnvironment(Version version) { Version = version; }

        public Version Version { get; private set; }

        /// <summary>Raised for each NavigateToPage; the host shows the page (this stand-in shows none).</summary>
        public event Action<PageId, object> Navigated;

        public void NavigateToPage(PageId pageId, object extraInfo)
        {
            if (Navigated != null) Navigated(pageId, extraInfo);
        }
    }
}
