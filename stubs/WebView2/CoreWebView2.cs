// Stand-in for the Edge WebView2 runtime (Microsoft.Web.WebView2.Core), which can't run here:
// it fetches documents for real but has no renderer and no script engine. Only the members the
// shell uses, under the real package's names; the page-side requests are the methods at the end.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Default = 0, Allow = 1, Deny = 2 }
    public enum CoreWebView2PermissionKind { Microphone = 1, Camera = 2, Geolocation = 3 }
    public enum CoreWebView2CapturePreviewImageFormat { Png = 0, Jpeg = 1 }
    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0, Timeout = 7, Disconnected = 11, CannotConnect = 12,
        HostNameNotResolved = 13, OperationCanceled = 14
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId) { Uri = uri; NavigationId = navigationId; }
        public string Uri { get; }
        public ulong NavigationId { get; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public ulong NavigationId { get; internal set; }
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }
    public class CoreWebView2FrameInfo
    {
        public string Source { get; internal set; }
    }
    public class CoreWebView2ScreenCaptureStartingEventArgs : EventArgs
    {
        public CoreWebView2FrameInfo OriginalSourceFrameInfo { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2DownloadOperation
    {
        public string Uri { get; internal set; }
    }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        public bool IsNewDocument { get; internal set; }
    }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) WebView2Stub/1.0";
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) => "1.0.0 (stand-in)";

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>A fetched document: what the stand-in shows of a page.</summary>
    internal sealed class Document
    {
        public string Title = "", Address = "about:blank";
        public List<(string Text, string Href, bool NewWindow, bool Download)> Links = new();
    }

    /// <summary>Reads a document's title and links; no other markup matters to the stand-in.</summary>
    internal static class Html
    {
        public static Document Read(string html, Uri address)
        {
            var document = new Document();
            var title = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            document.Title = Text(title.Groups[1].Value);
            foreach (Match link in Regex.Matches(html, "<a\\s([^>]*)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                var attributes = link.Groups[1].Value;
                var href = Regex.Match(attributes, "href\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase);
                if (!href.Success || !Uri.TryCreate(address, WebUtility.HtmlDecode(href.Groups[1].Value), out var target)) continue;
                document.Links.Add((Text(link.Groups[2].Value), target.AbsoluteUri,
                    Regex.IsMatch(attributes, "target\\s*=\\s*[\"']_blank[\"']", RegexOptions.IgnoreCase),
                    Regex.IsMatch(attributes, "(^|\\s)download(\\s|=|$)", RegexOptions.IgnoreCase)));
            }
            return document;
        }

        private static string Text(string markup) => WebUtility.HtmlDecode(Regex.Replace(markup, "<[^>]*>", "")).Trim();
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        private readonly WinForms.WebView2 host;
        private readonly List<string> documentScripts = new();
        private ulong lastNavigationId;
        private CancellationTokenSource inFlight;

        internal CoreWebView2(WinForms.WebView2 host) { this.host = host; }

        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ScreenCaptureStartingEventArgs> ScreenCaptureStarting;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>Returns at once; the navigation runs later on the UI thread.</summary>
        public void Navigate(string uri)
        {
            Stop();
            var id = ++lastNavigationId;
            var cancel = inFlight = new CancellationTokenSource();
            host.BeginInvoke((Action)(() => Run(uri, id, cancel.Token)));
        }

        public void Stop() => inFlight?.Cancel();

        public void Reload() => Navigate(Source);

        // An event handler's exception reaches the UI thread's handler, as from a real browser event.
        private async void Run(string uri, ulong id, CancellationToken token)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, id);
            NavigationStarting?.Invoke(this, starting);
            var completed = new CoreWebView2NavigationCompletedEventArgs { NavigationId = id };
            Document document = null;
            try
            {
                if (!starting.Cancel) document = uri == "about:blank" ? new Document() : await Fetch(uri, completed, token);
            }
            catch (Exception error) { completed.WebErrorStatus = Cause(error); }
            if (starting.Cancel || token.IsCancellationRequested)
                completed.WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled;
            else if (document != null)
            {
                completed.IsSuccess = completed.HttpStatusCode == 0 || completed.HttpStatusCode / 100 == 2;
                document.Address = Source = uri;
                SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs { IsNewDocument = true });
                host.Show(document);
            }
            NavigationCompleted?.Invoke(this, completed);
        }

        private async Task<Document> Fetch(string uri, CoreWebView2NavigationCompletedEventArgs completed, CancellationToken token)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var address) || (address.Scheme != "https" && address.Scheme != "http"))
                throw new NotSupportedException("Adresse non prise en charge : " + uri);
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
            using var response = await Http.SendAsync(request, token);
            completed.HttpStatusCode = (int)response.StatusCode;
            return Html.Read(await response.Content.ReadAsStringAsync(), address);
        }

        private static CoreWebView2WebErrorStatus Cause(Exception error)
        {
            if (!NetworkInterface.GetIsNetworkAvailable()) return CoreWebView2WebErrorStatus.Disconnected;
            for (var e = error; e != null; e = e.InnerException)
            {
                if (e is TaskCanceledException) return CoreWebView2WebErrorStatus.Timeout;
                if (e is WebException { Status: WebExceptionStatus.NameResolutionFailure }) return CoreWebView2WebErrorStatus.HostNameNotResolved;
                if (e is SocketException socket)
                    return socket.SocketErrorCode switch
                    {
                        SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => CoreWebView2WebErrorStatus.HostNameNotResolved,
                        SocketError.TimedOut => CoreWebView2WebErrorStatus.Timeout,
                        SocketError.NetworkDown or SocketError.NetworkUnreachable => CoreWebView2WebErrorStatus.Disconnected,
                        _ => CoreWebView2WebErrorStatus.CannotConnect
                    };
            }
            return error is HttpRequestException ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown;
        }

        /// <summary>There is no script engine: "null" is WebView2's answer for a script without a value.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            documentScripts.Add(javaScript);
            return Task.FromResult(documentScripts.Count.ToString());
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var image = new Bitmap(Math.Max(1, host.Width), Math.Max(1, host.Height)))
            {
                host.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height));
                image.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.CompletedTask;
        }

        // What a page's script asks of the browser, raised as the browser raises it.

        /// <summary>A frame at origin uri asks for a permission; returns the final state.</summary>
        public CoreWebView2PermissionState RequestPermission(string uri, CoreWebView2PermissionKind kind)
        {
            var args = new CoreWebView2PermissionRequestedEventArgs { Uri = uri, PermissionKind = kind };
            PermissionRequested?.Invoke(this, args);
            return args.State;
        }

        /// <summary>A frame showing frameSource asks to capture the screen; returns whether it goes on.</summary>
        public bool RequestScreenCapture(string frameSource)
        {
            var args = new CoreWebView2ScreenCaptureStartingEventArgs { OriginalSourceFrameInfo = new CoreWebView2FrameInfo { Source = frameSource } };
            ScreenCaptureStarting?.Invoke(this, args);
            return !args.Cancel;
        }

        /// <summary>The page enters (true) or leaves (false) fullscreen.</summary>
        public void SetFullScreen(bool on)
        {
            if (on == ContainsFullScreenElement) return;
            ContainsFullScreenElement = on;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }

        /// <summary>A sub-frame starts a navigation; returns whether it goes on.</summary>
        public bool NavigateFrame(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri, ++lastNavigationId);
            FrameNavigationStarting?.Invoke(this, args);
            return !args.Cancel;
        }

        /// <summary>The page opens a new window; returns whether the host handled it.</summary>
        public bool RequestNewWindow(string uri, bool userInitiated)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = userInitiated };
            NewWindowRequested?.Invoke(this, args);
            return args.Handled;
        }

        /// <summary>The page starts a download; returns whether it goes on.</summary>
        public bool StartDownload(string uri)
        {
            var args = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = new CoreWebView2DownloadOperation { Uri = uri } };
            DownloadStarting?.Invoke(this, args);
            return !args.Cancel;
        }

        /// <summary>The browser process crashes.</summary>
        public void FailProcess() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs());
    }
}
