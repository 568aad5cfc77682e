// Plain stand-in for Windows Media Center's Microsoft.MediaCenter.UI namespace (Microsoft.MediaCenter.UI.dll),
// which can't be had here: only the members the add-in (015) calls. Deferred calls and timer ticks run,
// in order, on one "UI" thread of its own, as the markup engine would run them.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;

namespace Microsoft.MediaCenter.UI
{
    public delegate void DeferredHandler(object args);

    public static class Application
    {
        static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        static Application()
        {
            var ui = new Thread(() => { foreach (var a in _queue.GetConsumingEnumerable()) try { a(); } catch (Exception e) { System.Diagnostics.Trace.WriteLine(e); } });
            ui.IsBackground = true;
            ui.Name = "UI";
            ui.Start();
        }

        /// <summary>Queues the call onto the UI thread.</summary>
        public static void DeferredInvoke(DeferredHandler method, object args)
        {
            _queue.Add(() => method(args));
        }
    }

    public class ModelItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void FirePropertyChanged(string property)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(property));
        }
    }

    /// <summary>Ticks every Interval ms while Enabled; each Tick runs on the UI thread.</summary>
    public class Timer
    {
        System.Threading.Timer _timer;
        bool _enabled;

        public Timer(ModelItem owner) { Interval = 1000; }

        public event EventHandler Tick;

        public int Interval { get; set; }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                if (_timer != null) _timer.Dispose();
                _timer = value ? new System.Threading.Timer(s => Application.DeferredInvoke(OnTick, null), null, Interval, Interval) : null;
            }
        }

        void OnTick(object args)
        {
            if (_enabled && Tick != null) Tick(this, EventArgs.Empty);
        }
    }

    public class ArrayListDataSet : ArrayList
    {
    }

    public class EditableText : ModelItem
    {
        public string Value { get; set; }
    }

    public class Choice : ModelItem
    {
        object _chosen;

        public event EventHandler ChosenChanged;

        public object Chosen
        {
            get { return _chosen; }
            set
            {
                _chosen = value;
                if (ChosenChanged != null) ChosenChanged(this, EventArgs.Empty);
                FirePropertyChanged("Chosen");
            }
        }
    }
}
