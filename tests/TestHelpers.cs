using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the working directory and the display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoUpdateHelper.Tests
{
    /// <summary>
    /// Runs each test in a new empty folder as the working directory, as the application's
    /// folder is for the library and the helper.
    /// </summary>
    public abstract class InWorkingFolder : IDisposable
    {
        private readonly string previous = Environment.CurrentDirectory;

        protected InWorkingFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "AutoUpdateHelperTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previous;
        }

        protected static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Raises a control's mouse or hover event as the window system would.
        /// </summary>
        protected static void Raise(Control control, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }

        /// <summary>
        /// Pumps the UI thread's messages until the condition holds or 20 s pass.
        /// </summary>
        protected static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// Runs the work on a BackgroundWorker as the form does and returns once it completes.
        /// </summary>
        protected static RunWorkerCompletedEventArgs RunWorker(Action<BackgroundWorker> work, ProgressChangedEventHandler progress)
        {
            var bWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            RunWorkerCompletedEventArgs completed = null;
            bWorker.DoWork += (sen, eve) => work(bWorker);
            bWorker.ProgressChanged += progress;
            bWorker.RunWorkerCompleted += (sen, eve) => completed = eve;
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new InOrder());
            bWorker.RunWorkerAsync();
            SynchronizationContext.SetSynchronizationContext(previous);
            WaitFor(() => completed != null);
            return completed;
        }

        /// <summary>
        /// Runs a worker's events at once and in order on its own thread. Without a UI thread's
        /// context they would go to the thread pool in any order.
        /// </summary>
        private class InOrder : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                d(state);
            }
        }

        /// <summary>
        /// Serves every request on 127.0.0.1 with the handler and returns the server's address.
        /// </summary>
        protected static string Serve(Action<HttpListenerResponse> handler)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerResponse response = listener.GetContext().Response;
                    // A client that hangs up mid-answer ends only that answer.
                    try { handler(response); response.Close(); } catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
            return url;
        }
    }
}
