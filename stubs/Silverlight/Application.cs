// Stand-in for the Silverlight plug-in (System.Windows), which can't be had here and is not rebuilt: only the members
// that the page calls, plus the plug-in's part that the host program (the example, the tests) does on the UI thread:
// set Host.Source and Host.InitParams, then RaiseStartup.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
            Host = new SilverlightHost();
        }

        public static Application Current { get; private set; }

        public SilverlightHost Host { get; private set; }

        public UIElement RootVisual { get; set; }

        public event EventHandler<StartupEventArgs> Startup;

        // The stand-in never closes the page.
        public event EventHandler Exit { add { } remove { } }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        // App.xaml declares nothing to load.
        public void InitializeComponent()
        {
        }

        public void RaiseStartup()
        {
            Startup(this, new StartupEventArgs());
        }

        internal void RaiseUnhandledException(ApplicationUnhandledExceptionEventArgs e)
        {
            if (UnhandledException != null)
                UnhandledException(this, e);
        }
    }

    public class SilverlightHost
    {
        public SilverlightHost()
        {
            InitParams = new Dictionary<string, string>();
        }

        public Uri Source { get; set; }

        public IDictionary<string, string> InitParams { get; private set; }
    }

    public class StartupEventArgs : EventArgs
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }

        public bool Handled { get; set; }
    }

    public class Deployment
    {
        private static readonly Deployment current = new Deployment { Dispatcher = new Dispatcher() };

        public static Deployment Current
        {
            get { return current; }
        }

        public Dispatcher Dispatcher { get; private set; }
    }

    public static class MessageBox
    {
        public static void Show(string messageBoxText)
        {
            Console.WriteLine(messageBoxText);
        }
    }

    public class UIElement
    {
    }

    public class FrameworkElement : UIElement
    {
        public object DataContext { get; set; }
    }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// The plug-in's one UI thread: runs the page's work in order, and is that thread's SynchronizationContext, so the
    /// CRM calls' Completed events come back to it. An exception that escapes work goes to Application.UnhandledException,
    /// and ends the run when not handled.
    /// </summary>
    public class Dispatcher : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();

        public Dispatcher()
        {
            new Thread(Run) { IsBackground = true, Name = "UI" }.Start();
        }

        public void BeginInvoke(Action work)
        {
            _work.Add(work);
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            BeginInvoke(() => d(state));
        }

        // Runs the work on the UI thread and waits for it; for the host, never called on the UI thread itself.
        public override void Send(SendOrPostCallback d, object state)
        {
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                BeginInvoke(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
        }

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (Action work in _work.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    ApplicationUnhandledExceptionEventArgs e = new ApplicationUnhandledExceptionEventArgs(ex, false);
                    Application.Current.RaiseUnhandledException(e);
                    if (!e.Handled)
                        throw;
                }
            }
        }
    }
}
