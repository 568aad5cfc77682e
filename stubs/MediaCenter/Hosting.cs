// Plain stand-in for Windows Media Center's Microsoft.MediaCenter.Hosting namespace (Microsoft.MediaCenter.dll),
// which can't be had here: only the members the add-in (015) calls. It renders nothing.
using System;
using System.Collections.Generic;

namespace Microsoft.MediaCenter.Hosting
{
    public interface IAddInModule
    {
        void Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo);
        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    public class ApplicationContext
    {
        public ApplicationContext(IDictionary<string, object> entryPointInfo) { EntryPointInfo = entryPointInfo; }

        public IDictionary<string, object> EntryPointInfo { get; private set; }
    }

    /// <summary>What the host hands to Launch; the last one made is Current.</summary>
    public class AddInHost
    {
        public AddInHost(MediaCenterEnvironment environment, ApplicationContext context)
        {
            MediaCenterEnvironment = environment;
            ApplicationContext = context;
            Current = this;
        }

        public static AddInHost Current { get; private set; }
        public MediaCenterEnvironment MediaCenterEnvironment { get; private set; }
        public ApplicationContext ApplicationContext { get; private set; }
    }

    /// <summary>Keeps the pages gone to, newest last; PageOpened tells the host which page to show.</summary>
    public class HistoryOrientedPageSession
    {
        public readonly List<string> History = new List<string>();

        public static event Action<string, IDictionary<string, object>> PageOpened;

        public void GoToPage(string source, IDictionary<string, object> uiProperties)
        {
            History.Add(source);
            if (PageOpened != null) PageOpened(source, uiProperties);
        }
    }
}
