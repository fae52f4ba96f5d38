using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrariTia;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("PelraVo.Tests.InstallLast", "PelraVo.Tests")]

namespace PelraVo.Tests
{
    /// <summary>
    /// Runs the form tests on one UI thread with its message loop, as the program runs, against
    /// the site stand-in (stubs/site.py) as HTTPS proxy, with app data in a temporary folder.
    /// </summary>
    internal static class Ui
    {
        public const string Home = "https://www.pelravo.com/application";
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "pelravo-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Downloads = Directory.CreateDirectory(Path.Combine(Data, "downloads")).FullName;
        private static readonly List<string> siteLog = new();
        private static readonly Lazy<Control> thread = new(Start);
        private static Process site;
        private static int port;

        private static Control Start()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            StartSite();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => StopSite();
            Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:" + port);

            var ready = new ManualResetEventSlim();
            Control marshal = null;
            var loop = new Thread(() =>
            {
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                // An unhandled UI exception must not stop the run in Mono's error dialog.
                Application.ThreadException += (_, _) => { };
                marshal = new Control();
                _ = marshal.Handle;
                ready.Set();
                // Application.Exit (the updater's last step) ends the loop: start it again.
                while (true) Application.Run();
            });
            loop.SetApartmentState(ApartmentState.STA);
            loop.IsBackground = true;
            loop.Start();
            ready.Wait();
            return marshal;
        }

        /// <summary>Runs a test body on the UI thread and waits for it.</summary>
        public static void Run(Func<Task> test)
        {
            Task task = null;
            thread.Value.Invoke((Action)(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                task = test();
            }));
            if (!task.Wait(TimeSpan.FromSeconds(90))) throw new TimeoutException("test did not finish");
            task.GetAwaiter().GetResult();
        }

        public static void StartSite()
        {
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            site = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "site.py")}\" {port} \"{Downloads}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            site.ErrorDataReceived += (_, line) => { lock (siteLog) siteLog.Add(line.Data); };
            site.BeginErrorReadLine();
            if (site.StandardOutput.ReadLine() == null) throw new InvalidOperationException("stubs/site.py did not start");
        }

        public static void StopSite()
        {
            site.Kill();
            site.WaitForExit();
        }

        public static async Task Until(Func<bool> condition, string what)
        {
            for (var waited = 0; !condition(); waited += 50)
            {
                if (waited > 20_000) throw new TimeoutException(what);
                await Task.Delay(50);
            }
        }

        /// <summary>The lines the site stand-in logged, one a request.</summary>
        public static string[] SiteLog()
        {
            lock (siteLog) return siteLog.ToArray();
        }

        /// <summary>
        /// Answers the next dialog that shows a button with this text: fill runs first (it sees
        /// the dialog as the user does), then the button is clicked. The task gives the dialog.
        /// Polls with Task.Delay: Mono's Forms timers stop ticking after Application.Exit.
        /// </summary>
        public static async Task<Form> Answer(string button, Action<Form> fill = null)
        {
            while (true)
            {
                await Task.Delay(100);
                foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    var target = Find<Button>(form).FirstOrDefault(b => b.Text == button && b.Visible);
                    if (target == null) continue;
                    fill?.Invoke(form);
                    target.PerformClick();
                    return form;
                }
            }
        }

        public static IEnumerable<T> Find<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T found) yield return found;
                foreach (var inner in Find<T>(child)) yield return inner;
            }
        }

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        /// <summary>A shell as Program.Main creates it, shown, once its first page has loaded.</summary>
        public static async Task<Shell> Open(string oauthReturnUrl = null, string firstPage = Home)
        {
            var window = new MainWindow(false, oauthReturnUrl);
            window.Show();
            var shell = new Shell(window);
            await Until(() => shell.Core != null, "browser started");
            await shell.Loaded(firstPage);
            return shell;
        }
    }

    /// <summary>A shown MainWindow and what the tests look at in it.</summary>
    internal sealed class Shell : IDisposable
    {
        public readonly MainWindow Window;
        public readonly WebView2 View;
        public readonly WindowHeader Header;
        public readonly OfflineView Offline;

        public Shell(MainWindow window)
        {
            Window = window;
            View = Ui.Find<WebView2>(window).Single();
            Header = Ui.Find<WindowHeader>(window).Single();
            Offline = Ui.Find<OfflineView>(window).Single();
        }

        public CoreWebView2 Core => View.CoreWebView2;
        public string Status => Ui.Field<ToolStripStatusLabel>(Window, "status").Text;

        /// <summary>Waits until the page at url has loaded and no navigation is in flight.</summary>
        public Task Loaded(string url) =>
            Ui.Until(() => Core.Source == url && !Offline.Visible && !Ui.Field<bool>(Window, "pagePending"), "page " + url);

        public Button HeaderButton(string text) => Ui.Find<Button>(Header).Single(b => b.Text == text);

        public void Dispose()
        {
            if (Window.IsDisposed) return;
            Window.GetType().GetField("allowClose", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Window, true);
            Window.Close();
        }
    }
}
