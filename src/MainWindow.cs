/*
 * Hosts the web application in a WebView2 control inside a borderless form, with a custom header
 * row above a content panel that also holds an offline panel and a mandatory-update gate.
 * Initialize creates the browser environment and installs handlers that decide which navigations
 * stay in the view, which open in the system browser and which are cancelled. NavigationCompleted
 * then switches between the page and the offline panel. The timers, the navigation handlers and
 * the header's sidebar measurement coordinate through shared fields such as pagePending,
 * pageNavigationId and measuringSidebar. In smoke mode the first completed page navigation runs a
 * scripted series of checks, writes screenshots and a JSON result next to the executable, and
 * closes the window.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DrariTia;
/// <summary>
/// Borderless main form that owns the WebView2 control and every overlay shown above it.
/// </summary>
internal sealed class MainWindow : Form
{
    /// <summary>
    /// Intercepts two window messages that a borderless form needs handled itself; every other
    /// message, and any hit test outside the resize band, goes to base.WndProc.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        // WM_GETMINMAXINFO: the structure at LParam is read, edited and written back so that
        // maximizing fills the monitor's working area instead of its full bounds. MaxPosition is
        // relative to the monitor, so a 60-pixel taskbar on the left gives X = 60 - 0 = 60.
        if (message.Msg == 0x0024)
        {
            var minMaxInfo = Marshal.PtrToStructure<MinMaxInfo>(message.LParam);
            var monitor = Screen.FromHandle(Handle);
            minMaxInfo.MaxPosition.X = monitor.WorkingArea.Left - monitor.Bounds.Left;
            minMaxInfo.MaxPosition.Y = monitor.WorkingArea.Top - monitor.Bounds.Top;
            minMaxInfo.MaxSize.X = monitor.WorkingArea.Width;
            minMaxInfo.MaxSize.Y = monitor.WorkingArea.Height;
            // The minimum track size mirrors MinimumSize, so dragging an edge cannot shrink the
            // window below it.
            minMaxInfo.MinTrackSize.X = MinimumSize.Width;
            minMaxInfo.MinTrackSize.Y = MinimumSize.Height;
            Marshal.StructureToPtr(minMaxInfo, message.LParam, false);
            // The result is set to zero, the value a handler returns for this message, and base
            // processing is skipped.
            message.Result = IntPtr.Zero;
            return;
        }
        // WM_NCHITTEST applies only in the Normal state, so a maximized window offers no resize
        // edges. LParam packs screen x in the low 16 bits and y in the high 16 bits, and the short
        // casts keep negative coordinates on monitors left of or above the primary one.
        if (message.Msg == 0x0084 && WindowState == FormWindowState.Normal)
        {
            // Frameless resizing still requires hit testing.
            var point = PointToClient(new System.Drawing.Point((short)(long)message.LParam,
                (short)((long)message.LParam >> 16)));
            // The border band scales with DPI and never drops under 5 pixels: at 96 DPI it is 6,
            // and at 144 DPI it is 6 * 144 / 96 = 9.
            var border = Math.Max(5, (int)(6 * WindowShape.Dpi(this) / 96f));
            bool left = point.X < border;
            bool right = point.X >= ClientSize.Width - border;
            bool top = point.Y < border;
            bool bottom = point.Y >= ClientSize.Height - border;
            // Corners are tested before edges, so a point inside both bands gets a diagonal Win32
            // hit-test code. A single edge gets its own side code, and 0 means the point is not on
            // the border.
            int hit = top && left ? 13 : top && right ? 14
                : bottom && left ? 16 : bottom && right ? 17
                : left ? 10 : right ? 11 : top ? 12 : bottom ? 15 : 0;
            // A point off the border falls through to base.WndProc and is handled as client area.
            if (hit != 0)
            {
                message.Result = (IntPtr)hit;
                return;
            }
        }
        base.WndProc(ref message);
    }
    /// <summary>
    /// Mirrors the native MINMAXINFO layout of five consecutive points, the first unused here.
    /// Field order must match the native structure for PtrToStructure and StructureToPtr to map it.
    /// </summary>
    private struct MinMaxInfo
    {
        public Point Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize;
    }
    /// <summary>
    /// Local name for a pair of 32-bit integers; because it shadows the drawing type, the rest of
    /// the class writes System.Drawing.Point in full.
    /// </summary>
    private struct Point { public int X, Y; }
    private readonly Updater updater;
    private readonly WindowHeader header;
    /// <summary>
    /// Fills the content panel; the offline panel and update gate are added to the same panel and
    /// brought in front of it when shown.
    /// </summary>
    private readonly WebView2 view = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// In smoke mode, update checks, the offline panel, the OAuth browser launch and the close
    /// confirmation are skipped, and the first page load runs the self-check.
    /// </summary>
    private readonly bool smoke;
    /// <summary>
    /// Shared with the header; its text reports the connection and meeting state.
    /// </summary>
    private readonly ToolStripStatusLabel status = new("Connexion à PelraVo…");
    /// <summary>
    /// Replaces the default start address for the first navigation, except in smoke mode.
    /// </summary>
    private readonly string? oauthReturnUrl;
    private readonly OfflineView offline;
    private readonly TableLayoutPanel frame = new()
    {
        Dock = DockStyle.Fill,
        Margin = Padding.Empty,
        Padding = Padding.Empty,
        ColumnCount = 1,
        RowCount = 2,
        CellBorderStyle = TableLayoutPanelCellBorderStyle.None
    };
    private readonly Panel content = new()
    {
        Dock = DockStyle.Fill,
        Margin = Padding.Empty,
        BackColor = Color.White
    };
    /// <summary>
    /// Covers the page while an update is mandatory; only SetUpdateRequired toggles it.
    /// </summary>
    private readonly Panel updateGate = new()
    {
        Dock = DockStyle.Fill,
        BackColor = Color.White,
        Visible = false
    };
    /// <summary>
    /// Fires every 6 seconds while running. It retries pageUrl only when the offline panel shows,
    /// no navigation is pending and no update is required.
    /// </summary>
    private readonly System.Windows.Forms.Timer reconnectTimer = new()
    {
        Interval = 6_000
    };
    /// <summary>
    /// Id of the last top-level navigation to an official URL. NavigationCompleted ignores
    /// completions for any other id, such as cancelled navigations.
    /// </summary>
    private ulong pageNavigationId;
    /// <summary>
    /// True from the start of a page navigation until its completion, so the reconnect timer does
    /// not stack a second attempt.
    /// </summary>
    private bool pagePending;
    /// <summary>
    /// Last requested page; the header's refresh action, the offline retry and the reconnect timer
    /// all reload it.
    /// </summary>
    private string pageUrl = "https://www.pelravo.com/application";
    /// <summary>
    /// Guards AlignHeaderSidebar so only one measurement script runs at a time.
    /// </summary>
    private bool measuringSidebar;
    /// <summary>
    /// allowClose lets programmatic closes bypass the meeting prompt. paymentOpened makes the next
    /// activation reload the page. smokeCompleted limits the self-check to one run.
    /// </summary>
    private bool allowClose, paymentOpened, smokeCompleted;
    /// <summary>
    /// Counts intercepted update links from official pages; the smoke result reports whether any
    /// occurred.
    /// </summary>
    private int nativeUpdateRequests;
    /// <summary>
    /// Drives an update check every 30 minutes, started only outside smoke mode.
    /// </summary>
    private readonly System.Windows.Forms.Timer updateTimer = new()
    {
        Interval = 30 * 60 * 1000
    };
    /// <summary>
    /// Re-measures the sidebar once a second after the first scheduling, so layout changes inside
    /// the page that raise no SizeChanged or ZoomFactorChanged are still picked up.
    /// </summary>
    private readonly System.Windows.Forms.Timer sidebarTimer = new()
    {
        Interval = 1000
    };
    /// <summary>
    /// Window state and bounds saved on entering page full screen and restored on leaving it.
    /// </summary>
    private FormWindowState previousState;
    private bool pageFullScreen;
    private Rectangle previousBounds;

    /// <summary>
    /// Builds the layout, wires the timers and window events, and leaves WebView2 startup to the
    /// Shown event.
    /// </summary>
    public MainWindow(bool smoke, string? oauthReturnUrl = null)
    {
        this.smoke = smoke;
        this.oauthReturnUrl = oauthReturnUrl;
        Text = "PelraVo";
        MinimumSize = new(760, 600);
        Size = new(1220, 840);
        StartPosition = FormStartPosition.CenterScreen;
        // Smoke mode places the window 20 pixels inside the primary working area and shrinks it to
        // fit. On a 1366 by 728 area it becomes min(1160, 1326) by min(780, 688) = 1160 by 688.
        if (smoke)
        {
            var screen = Screen.PrimaryScreen!.WorkingArea;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(Math.Min(1160, screen.Width - 40),
                Math.Min(780, screen.Height - 40));
            Location = new System.Drawing.Point(screen.Left + 20, screen.Top + 20);
        }
        AutoScaleMode = AutoScaleMode.Dpi;
        // With no native frame, WndProc supplies the maximize bounds and resize edges, and the
        // header occupies the title-bar row.
        FormBorderStyle = FormBorderStyle.None;
        WindowShape.Attach(this, 12);
        BackColor = Color.White;
        Icon = BrandIcon.Window();
        // The updater receives a way to ask whether a meeting is in progress and a callback that
        // shows or hides the update gate.
        updater = new(this, () => InMeeting, SetUpdateRequired);
        // The header's refresh reloads pageUrl through Navigate, so leaving a meeting is confirmed
        // first.
        header = new WindowHeader(this, status, JoinMeeting, () => Navigate(pageUrl));

        frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 0 holds the header at 64 pixels before DPI scaling, which the Resize handler
        // applies; row 1 takes the remaining height.
        frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        header.Dock = DockStyle.Fill;
        header.Margin = Padding.Empty;
        view.Margin = Padding.Empty;
        view.DefaultBackgroundColor = Color.White;
        content.Controls.Add(view);
        // The offline panel's retry goes straight to NavigatePage, without the meeting prompt that
        // Navigate adds.
        offline = new OfflineView(NavigatePage) { Visible = false };
        content.Controls.Add(offline);
        var gateText = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(40, 48, 40, 40)
        };
        gateText.Controls.Add(new Label
        {
            Text = "Une mise à jour est nécessaire",
            AutoSize = true,
            Font = new Font("Segoe UI", 22, FontStyle.Bold),
            ForeColor = Color.FromArgb(20, 23, 53),
            Margin = new Padding(0, 0, 0, 16)
        });
        gateText.Controls.Add(new Label
        {
            Text = "Installez la dernière version de PelraVo pour continuer.\n" +
                "Votre compte, votre abonnement et vos réunions sont conservés.",
            AutoSize = true,
            Font = new Font("Segoe UI", 11),
            ForeColor = Color.FromArgb(95, 100, 136),
            Margin = new Padding(0, 0, 0, 24)
        });
        var updateButton = new RoundedButton
        {
            Text = "Mettre à jour PelraVo",
            AutoSize = true,
            Padding = new Padding(18, 10, 18, 10),
            BackColor = Color.FromArgb(47, 58, 184),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 11, FontStyle.Bold)
        };
        updateButton.FlatAppearance.BorderSize = 0;
        // The gate's button asks the updater for an explicit check, with the same true argument
        // used for update links from the page.
        updateButton.Click += async (_, _) => await updater.Check(true);
        gateText.Controls.Add(updateButton);
        updateGate.Controls.Add(gateText);
        // All three views share the content panel; visibility and BringToFront decide which one
        // shows.
        content.Controls.Add(updateGate);
        frame.Controls.Add(header, 0, 0);
        frame.Controls.Add(content, 0, 1);
        Controls.Add(frame);
        // Clicking the page moves keyboard focus into the browser control.
        view.MouseDown += (_, _) => view.Focus();
        view.SizeChanged += (_, _) => ScheduleSidebarAlignment();
        view.ZoomFactorChanged += (_, _) => ScheduleSidebarAlignment();
        // Ticks are skipped while a measurement is running or the window is hidden or minimized.
        sidebarTimer.Tick += async (_, _) => { if (!measuringSidebar && Visible && WindowState != FormWindowState.Minimized) await AlignHeaderSidebar(); };
        // Recomputes the header row height on each resize, since DPI can differ between monitors:
        // 64 at 96 DPI, 96 at 144 DPI. While the page is full screen the row stays at 0.
        Resize += (_, _) =>
        {
            if (frame.RowStyles.Count > 0 && !pageFullScreen)
                frame.RowStyles[0].Height = (float)Math.Round(64 * WindowShape.Dpi(this) / 96.0);
        };

        // Initialize runs when the form is first shown.
        Shown += async (_, _) => await Initialize();
        // After a payment page was opened, the next activation reloads the page once, unless a
        // meeting is in progress. An update check also runs when the last one is more than five
        // minutes old.
        Activated += async (_, _) =>
        {
            if (paymentOpened && !InMeeting)
            {
                paymentOpened = false;
                view.CoreWebView2?.Reload();
            }
            if (!smoke && view.CoreWebView2 is not null &&
                DateTime.UtcNow - updater.LastCheck > TimeSpan.FromMinutes(5))
                await updater.Check(false);
        };
        updateTimer.Tick += async (_, _) =>
        {
            if (!smoke && !IsDisposed) await updater.Check(false);
        };
        // Retries only while the offline panel shows, so the timer can keep ticking harmlessly
        // until ClearOffline stops it.
        reconnectTimer.Tick += (_, _) =>
        {
            if (offline.Visible && !pagePending && !updater.Required)
                NavigatePage(pageUrl);
        };
        if (!smoke) updateTimer.Start();
        // Closing during a meeting needs confirmation; allowClose and smoke mode skip it.
        FormClosing += (_, eventArgs) =>
        {
            if (!allowClose && !smoke && InMeeting && !CanLeave())
                eventArgs.Cancel = true;
        };
        // Disposes the timers and sets ES_CONTINUOUS alone, which clears any keep-awake request
        // made during a meeting.
        FormClosed += (_, _) =>
        {
            sidebarTimer.Dispose();
            updateTimer.Dispose();
            reconnectTimer.Dispose();
            SetThreadExecutionState(0x80000000);
        };
    }

    /// <summary>
    /// A meeting counts only while the page is showing; with the offline panel up, the view's last
    /// source is ignored.
    /// </summary>
    private bool InMeeting =>
        !offline.Visible &&
        UrlPolicy.IsMeeting(view.Source?.AbsoluteUri);

    /// <summary>
    /// Used only by the smoke check, to place the cursor and send a real mouse-wheel event.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, uint x, uint y, uint data, UIntPtr extra);
    /// <summary>
    /// Sets or clears the keep-awake request for meetings.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint state);

    /// <summary>
    /// Does nothing while disposing, offline or before the browser core exists. Otherwise it starts
    /// the periodic re-measure and measures now unless a measurement is already running.
    /// </summary>
    private void ScheduleSidebarAlignment()
    {
        if (IsDisposed || Disposing || offline is null || offline.Visible || view.CoreWebView2 is null) return;
        sidebarTimer.Start();
        if (!measuringSidebar) _ = AlignHeaderSidebar();
    }
    /// <summary>
    /// Measures where the page's visible sidebar ends and gives the header that width in physical
    /// pixels. Concurrent callers wait in 20 ms steps for a running measurement rather than run two
    /// scripts at once.
    /// </summary>
    private async Task AlignHeaderSidebar()
    {
        if (IsDisposed || Disposing || offline.Visible || view.CoreWebView2 is null) return;
        while (measuringSidebar)
        {
            await Task.Delay(20);
            if (IsDisposed || Disposing) return;
        }
        measuringSidebar = true;
        try
        {
            // Only official pages are measured; returning inside the try still clears the flag in
            // finally.
            if (!UrlPolicy.IsOfficial(view.CoreWebView2.Source)) return;
            // Returns [right edge, innerWidth] in CSS pixels, with an edge of 0 when the desktop
            // sidebar is missing or hidden.
            var raw = await view.CoreWebView2.ExecuteScriptAsync(
                "(()=>{const sidebar=document.querySelector('.app-shell[data-native-desktop=\"true\"] .app-sidebar');" +
                "const edge=sidebar&&getComputedStyle(sidebar).display!=='none'?sidebar.getBoundingClientRect().right:0;" +
                "return [edge,innerWidth];})()");
            // The form may have closed while the script was awaited.
            if (IsDisposed || Disposing) return;
            var values = new JavaScriptSerializer().Deserialize<double[]>(raw);
            // A malformed result, a zero viewport or a non-finite edge leaves the header
            // unchanged.
            if (values is not { Length: 2 } || values[1] <= 0 ||
                double.IsNaN(values[0]) || double.IsInfinity(values[0])) return;
            // The edge is clamped to 0..innerWidth and scaled by control width over CSS viewport
            // width, which absorbs both zoom and DPI. At zoom 1.5, an edge of 264 in a 733.3-pixel
            // viewport shown across 1100 pixels gives round(264 * 1100 / 733.3) = 396.
            var widthInWebView = Math.Max(0, Math.Min(values[0], values[1]));
            var physicalWidth = (int)Math.Round(widthInWebView * view.ClientSize.Width / values[1]);
            header.SetSidebarWidth(physicalWidth);
        }
        catch (Exception) { }
        finally { measuringSidebar = false; }
    }
    /// <summary>
    /// The view stays disabled while either the gate or the offline panel is up. When the gate goes
    /// away, a visible offline panel is brought back in front.
    /// </summary>
    private void SetUpdateRequired(bool required)
    {
        if (IsDisposed) return;
        updateGate.Visible = required;
        view.Enabled = !required && !offline.Visible;
        offline.Enabled = !required;
        if (required)
        {
            updateGate.BringToFront();
            updateGate.Focus();
        }
        else if (offline.Visible)
            offline.BringToFront();
    }

    /// <summary>
    /// Prompts only during a meeting; outside one it returns true without asking.
    /// </summary>
    private bool CanLeave() =>
        !InMeeting || MessageBox.Show(
            this,
            "Cette action vous fera quitter la réunion. Continuer ?",
            "PelraVo",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>
    /// User-driven navigation: non-official URLs are dropped, and leaving a meeting needs
    /// confirmation.
    /// </summary>
    private void Navigate(string url)
    {
        if (UrlPolicy.IsOfficial(url) && CanLeave()) NavigatePage(url);
    }
    /// <summary>
    /// Nothing happens while an update is required or before the core exists. The target is
    /// recorded first so later retries use it. With no network the current load stops and the
    /// offline panel shows at once. Otherwise a visible offline panel switches to its connected
    /// display while the load runs.
    /// </summary>
    private void NavigatePage(string url)
    {
        if (updater.Required || view.CoreWebView2 is null) return;
        pageUrl = url;
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            view.CoreWebView2.Stop();
            pagePending = false;
            ShowOffline(true);
            return;
        }
        if (offline.Visible) offline.Display(pageUrl, false);
        pagePending = true;
        view.CoreWebView2.Navigate(pageUrl);
    }
    /// <summary>
    /// The update gate, when up, stays in front of the offline panel. The header takes its
    /// non-meeting theme and the reconnect timer starts.
    /// </summary>
    private void ShowOffline(bool disconnected)
    {
        if (smoke) return;
        offline.Display(pageUrl, disconnected);
        offline.Visible = true;
        view.Enabled = false;
        if (!updater.Required) offline.BringToFront();
        header.UpdateTheme(false, true);
        // Leave the machine free to sleep when connectivity is gone.
        SetThreadExecutionState(0x80000000);
        reconnectTimer.Start();
    }
    /// <summary>
    /// Acts only when the offline panel is showing. It stops retries and reapplies the surface
    /// state for the current source, which SourceChanged skipped while offline.
    /// </summary>
    private void ClearOffline()
    {
        if (!offline.Visible) return;
        reconnectTimer.Stop();
        offline.Visible = false;
        view.Enabled = !updater.Required;
        UpdateBrowserSurface(view.CoreWebView2!.Source);
    }
    /// <summary>
    /// Non-official URLs leave the status, theme and keep-awake state untouched.
    /// </summary>
    private void UpdateBrowserSurface(string url)
    {
        if (!UrlPolicy.IsOfficial(url)) return;
        // During a meeting, ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED keeps the
        // machine and screen awake; otherwise ES_CONTINUOUS alone clears that request.
        SetThreadExecutionState(InMeeting ? 0x80000003 : 0x80000000);
        status.Text = InMeeting
            ? "PelraVo · réunion en cours"
            : "PelraVo · connexion sécurisée";
        // The second theme argument is true when the path starts with one of four prefixes, for
        // example /application/meetings.
        var path = new Uri(url).AbsolutePath;
        header.UpdateTheme(InMeeting,
            path.StartsWith("/connexion") ||
            path.StartsWith("/inscription") ||
            path.StartsWith("/application") ||
            path.StartsWith("/mot-de-passe"));
        ScheduleSidebarAlignment();
    }

    /// <summary>
    /// Creates the environment with a per-mode profile folder, restricts the settings, installs
    /// every navigation, permission and download handler, then loads the first page. On any
    /// failure, smoke mode writes an error file and exits with code 1; otherwise the user is
    /// offered the runtime page and the window closes.
    /// </summary>
    private async Task Initialize()
    {
        try
        {
            // Throws when no WebView2 runtime is installed, sending control to the catch before
            // any environment is created.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
            // Smoke runs use their own user data folder, apart from the normal profile's cookies
            // and storage.
            var profile = Path.Combine(AppData.Folder(),
                smoke ? "SmokeProfile" : "Profile");
            var environment = await CoreWebView2Environment.CreateAsync(
                null, profile);
            await view.EnsureCoreWebView2Async(environment);
            var core = view.CoreWebView2;
            // Zoom is fixed at 1 and its controls disabled, so sidebar measurements start from a
            // known factor.
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            view.ZoomFactor = 1;
            // The suffix, such as DrariTiaWindows/1.2.3, lets the site detect the desktop shell
            // and its version.
            core.Settings.UserAgent += " DrariTiaWindows/" +
                Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
            // Registered before the first navigation, so every document gets the attribute,
            // including the first one.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "document.addEventListener('DOMContentLoaded',()=>{" +
                "document.documentElement.dataset.desktopFrame='true';});");
            // Checks each top-level navigation in order: the update link, OAuth starts, the update
            // lock, official URLs, then payment links. Anything else is cancelled.
            core.NavigationStarting += (_, eventArgs) =>
            {
                // Update links are never loaded. From an official page they are counted for the
                // smoke result and, outside smoke mode, trigger an explicit update check.
                if (eventArgs.Uri is "draritia-native://updates"
                    or "draritia-native://updates/")
                {
                    eventArgs.Cancel = true;
                    if (UrlPolicy.IsOfficial(core.Source))
                    {
                        nativeUpdateRequests++;
                        if (!smoke) _ = updater.Check(true);
                    }
                    return;
                }
                // OAuth sign-in is cancelled in the view and, from an official page outside smoke
                // mode, opened in the default browser instead.
                var oauthUrl = UrlPolicy.OAuthStart(eventArgs.Uri);
                if (oauthUrl is not null)
                {
                    eventArgs.Cancel = true;
                    if (!smoke && UrlPolicy.IsOfficial(core.Source))
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(
                                new System.Diagnostics.ProcessStartInfo(oauthUrl)
                                { UseShellExecute = true });
                        }
                        catch (Exception)
                        {
                            MessageBox.Show(
                                this,
                                "Impossible d'ouvrir le navigateur pour la connexion Google.",
                                "PelraVo");
                        }
                    }
                    return;
                }
                // While an update is required every remaining navigation is cancelled, and pending
                // is cleared because no tracked completion will arrive.
                if (updater.Required)
                {
                    eventArgs.Cancel = true;
                    pagePending = false;
                    return;
                }
                // Official URLs proceed and their id becomes the one NavigationCompleted tracks,
                // so pageUrl also follows links clicked inside the page.
                if (UrlPolicy.IsOfficial(eventArgs.Uri))
                {
                    pageNavigationId = eventArgs.NavigationId;
                    pageUrl = eventArgs.Uri;
                    pagePending = true;
                    return;
                }
                // All other navigations are blocked; payment URLs open externally, and other
                // addresses are dropped.
                eventArgs.Cancel = true;
                if (UrlPolicy.IsPayment(eventArgs.Uri))
                    OpenPayment(eventArgs.Uri);
            };
            // Subframes may load only official URLs or about:blank.
            core.FrameNavigationStarting += (_, eventArgs) =>
            {
                if (!UrlPolicy.IsOfficial(eventArgs.Uri) &&
                    eventArgs.Uri != "about:blank")
                    eventArgs.Cancel = true;
            };
            core.NewWindowRequested += (_, eventArgs) =>
            {
                // No popup window is ever opened. User-gesture popups are
                // redirected into the main application surface instead.
                eventArgs.Handled = true;
                // Popups opened without a user gesture are discarded. Official targets go through
                // Navigate, so leaving a meeting is still confirmed.
                if (!eventArgs.IsUserInitiated) return;
                if (UrlPolicy.IsOfficial(eventArgs.Uri))
                    Navigate(eventArgs.Uri);
                else if (UrlPolicy.IsPayment(eventArgs.Uri))
                    OpenPayment(eventArgs.Uri);
            };
            // Non-official origins are denied every permission. Camera and microphone prompt with
            // a native dialog on each request. Other kinds get WebView2's default handling.
            core.PermissionRequested += (_, eventArgs) =>
            {
                if (!UrlPolicy.IsOfficial(eventArgs.Uri))
                {
                    eventArgs.State = CoreWebView2PermissionState.Deny;
                    return;
                }
                if (eventArgs.PermissionKind == CoreWebView2PermissionKind.Camera ||
                    eventArgs.PermissionKind == CoreWebView2PermissionKind.Microphone)
                {
                    var label = eventArgs.PermissionKind == CoreWebView2PermissionKind.Camera
                        ? "la caméra" : "le microphone";
                    eventArgs.State = MessageBox.Show(
                        this, "Autoriser PelraVo à utiliser " + label + " ?",
                        "PelraVo", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.Yes
                        ? CoreWebView2PermissionState.Allow
                        : CoreWebView2PermissionState.Deny;
                    return;
                }
                eventArgs.State = CoreWebView2PermissionState.Default;
            };
            // Capture is cancelled unless both the requesting frame and the top-level page are
            // official.
            core.ScreenCaptureStarting += (_, eventArgs) =>
            {
                if (!UrlPolicy.IsOfficial(eventArgs.OriginalSourceFrameInfo.Source) ||
                    !UrlPolicy.IsOfficial(core.Source))
                    eventArgs.Cancel = true;
            };
            // Only downloads that UrlPolicy.IsDownload accepts are allowed to start.
            core.DownloadStarting += (_, eventArgs) =>
            {
                if (!UrlPolicy.IsDownload(eventArgs.DownloadOperation.Uri))
                    eventArgs.Cancel = true;
            };
            core.ContainsFullScreenElementChanged += (_, _) =>
                SetPageFullScreen(core.ContainsFullScreenElement);
            // Source changes are skipped while the offline panel shows; ClearOffline applies the
            // final source when it hides.
            core.SourceChanged += (_, _) =>
            {
                if (!offline.Visible) UpdateBrowserSurface(core.Source);
            };
            // A browser process failure only updates the status text; the user recovers through
            // the header's refresh.
            core.ProcessFailed += (_, _) =>
            {
                status.Text = "La connexion a été interrompue. Utilise Actualiser pour réessayer.";
            };
            // Only the tracked page navigation counts. Any HTTP response, even an error status,
            // counts as reachable and hides the offline panel. A failure without a response shows
            // it, except a cancellation, such as one replaced by a newer navigation.
            core.NavigationCompleted += async (_, eventArgs) =>
            {
                if (eventArgs.NavigationId != pageNavigationId) return;
                pagePending = false;
                if (eventArgs.IsSuccess ||
                    eventArgs.HttpStatusCode > 0)
                    ClearOffline();
                else
                {
                    // The disconnected display is used when WebView2 reports Disconnected or the
                    // system reports no network.
                    if (eventArgs.WebErrorStatus !=
                        CoreWebView2WebErrorStatus.OperationCanceled)
                        ShowOffline(eventArgs.WebErrorStatus ==
                            CoreWebView2WebErrorStatus.Disconnected ||
                            !NetworkInterface.GetIsNetworkAvailable());
                }
                // Measures immediately, then starts the periodic re-measure.
                await AlignHeaderSidebar();
                ScheduleSidebarAlignment();
                // IsSuccess is also false for HTTP error responses, so those set this text too.
                if (!eventArgs.IsSuccess)
                    status.Text =
                        "Connexion indisponible. Vérifiez Internet puis utilisez Actualiser.";
                // Runs once. It probes the page, checks the window frame, captures screenshots and
                // writes smoke-result.json, then closes with allowClose set.
                if (smoke && !smokeCompleted)
                {
                    smokeCompleted = true;
                    // Let the shell finish its first layout pass before
                    // measuring and taking the capture.
                    await Task.Delay(2000);
                    // Triggers the update link from script, so the NavigationStarting interception
                    // runs and is reported as profileUpdates.
                    await core.ExecuteScriptAsync(
                        "location.assign('draritia-native://updates')");
                    await Task.Delay(300);
                    // The script returns a JSON string, which ExecuteScriptAsync wraps as a JSON
                    // string literal. That is why there are two deserializations: first to the
                    // string, then to a dictionary.
                    var raw = await core.ExecuteScriptAsync(
                        "JSON.stringify({title:document.title," +
                        "screenSharing:typeof navigator.mediaDevices?.getDisplayMedia==='function'," +
                        "camera:typeof navigator.mediaDevices?.getUserMedia==='function',secure:isSecureContext,origin:location.origin," +
                        "login:(document.body.innerText.includes('Se connecter')&&document.body.innerText.includes('Créer un compte'))||" +
                        "(document.body.innerText.includes('Sign in')&&document.body.innerText.includes('Create account'))," +
                        "marketing:document.body.innerText.includes('Toutes vos langues.')," +
                        "text:document.body.innerText.slice(0,300)})");
                    var json = new JavaScriptSerializer()
                        .Deserialize<string>(raw);
                    var payload = new JavaScriptSerializer()
                        .Deserialize<Dictionary<string, object?>>(json)!;
                    // Facts read from the form itself: MenuStrip count, the borderless frame with
                    // a visible header, and the state cycle in CheckWindowControls.
                    payload["nativeMenus"] = Controls.OfType<MenuStrip>().Count();
                    payload["profileUpdates"] = nativeUpdateRequests > 0;
                    payload["integratedFrame"] = FormBorderStyle ==
                        FormBorderStyle.None && header.Visible;
                    payload["maximizeRestore"] = CheckWindowControls();
                    payload["roundedWindow"] = WindowShape.HasFourRoundedCorners(this);
                    Activate();
                    Refresh();
                    header.Refresh();
                    await Task.Delay(750);
                    // The 750 ms wait lets the repaint settle before header height and the web
                    // content's top offset are read; clientOriginY is the client area's distance
                    // below the window top.
                    payload["headerHeight"] = header.Height;
                    payload["webContentTop"] = PointToClient(
                        view.PointToScreen(System.Drawing.Point.Empty)).Y;
                    payload["clientOriginY"] = PointToScreen(System.Drawing.Point.Empty).Y - Top;
                    // Order matters: CheckDesktopSurface replaces the page body with a fixture,
                    // and CheckSidebarAlignment restyles that fixture's sidebar.
                    await CheckDesktopSurface(core, payload);
                    await CheckSidebarAlignment(core, payload);
                    // Copies the screen area under the window, so anything covering it also lands
                    // in the image.
                    using (var image = new Bitmap(Width, Height))
                    {
                        using var graphics = Graphics.FromImage(image);
                        graphics.CopyFromScreen(Location, System.Drawing.Point.Empty, Size);
                        image.Save(Path.Combine(
                            AppDomain.CurrentDomain.BaseDirectory,
                            "smoke-window.png"));
                    }
                    File.WriteAllText(
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                            "smoke-result.json"),
                        new JavaScriptSerializer().Serialize(payload),
                        new System.Text.UTF8Encoding(false));
                    allowClose = true;
                    Close();
                }
            };
            // The first page is the OAuth return URL when one was passed, except in smoke mode.
            NavigatePage(!smoke && oauthReturnUrl is not null
                ? oauthReturnUrl
                : "https://www.pelravo.com/application");
            // Outside smoke mode, the first update check waits 1.5 seconds after the first
            // navigation is issued.
            if (!smoke)
            {
                await Task.Delay(1500);
                if (!IsDisposed) await updater.Check(false);
            }
        }
        catch (Exception)
        {
            if (smoke)
            {
                File.WriteAllText(Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "smoke-error.txt"), "WebView2 initialization failed.");
                Environment.ExitCode = 1;
                allowClose = true;
                Close();
                return;
            }
            // Declining closes the window without opening anything.
            if (MessageBox.Show(
                this,
                "PelraVo a besoin du composant Microsoft Edge WebView2. " +
                "Ouvrir la page officielle Microsoft pour l'installer ou le mettre à jour ?",
                "PelraVo",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information) == DialogResult.Yes)
            {
                var info = new System.Diagnostics.ProcessStartInfo(UrlPolicy.RuntimePage)
                {
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(info);
            }
            allowClose = true;
            Close();
        }
    }
    /// <summary>
    /// Replaces the page body with a fixed fixture, records its scroll and layout metrics, scrolls
    /// it with a real mouse wheel, then checks the update dialog and the mandatory-update gate. All
    /// results go into payload.
    /// </summary>
    private async Task CheckDesktopSurface(
        CoreWebView2 core, Dictionary<string, object?> payload)
    {
        // A deterministic scroll/header baseline.
        const string script =
            "(()=>{document.documentElement.dataset.desktopFrame='true';" +
            "document.body.innerHTML='<div class=\"app-shell min-h-dvh bg-bg\" data-native-desktop=\"true\">' +" +
            "'<aside class=\"app-sidebar hidden lg:flex flex-col border-r border-line bg-white px-[18px] py-6\">' +" +
            "'<div class=\"mt-7\"><strong>PelraVo</strong><p>Mes réunions</p></div></aside>' +" +
            "'<main class=\"app-main min-w-0 pb-28 lg:ml-[264px] lg:pb-16\" tabindex=\"0\">' +" +
            "'<div class=\"p-6\"><h1>Mes réunions</h1><p>Contrôle du défilement</p>'+" +
            "'<div style=\"height:1600px;background:linear-gradient(#f6f7fc,#e2e6ff)\"></div><p>Fin de page</p></div></main></div>';" +
            "const main=document.querySelector('.app-main');main.focus();main.scrollTop=420;" +
            "return JSON.stringify({scrollTop:main.scrollTop,documentScroll:document.documentElement.scrollTop," +
            "sidebarTop:document.querySelector('.app-sidebar').getBoundingClientRect().top," +
            "mainTop:main.getBoundingClientRect().top,sidebarWidth:document.querySelector('.app-sidebar').getBoundingClientRect().width," +
            "viewportWidth:innerWidth,scrollable:main.scrollHeight>main.clientHeight});})()";
        // The fixture does not navigate, so the header theme is set here rather than by
        // SourceChanged.
        header.UpdateTheme(false, false);
        var raw = await core.ExecuteScriptAsync(script);
        var json = new JavaScriptSerializer().Deserialize<string>(raw);
        var measurements = new JavaScriptSerializer()
            .Deserialize<Dictionary<string, object?>>(json)!;
        // Scroll is reset to 0 so the wheel measurement starts from the top.
        await core.ExecuteScriptAsync(
            "document.querySelector('.app-main').scrollTop=0;" +
            "document.querySelector('.app-main').focus();");
        view.Focus();
        // Use a real physical wheel gesture over the WebView2 (not only a
        // synthetic JavaScript scroll assignment) when smoke-testing desktop.
        var wheelPoint = view.PointToScreen(new System.Drawing.Point(Math.Max(300, view.Width / 2),
            Math.Min(view.Height - 40, 200)));
        // The cursor lands at least 300 pixels from the view's left edge and at most 200 pixels
        // down, never closer than 40 pixels to its bottom.
        SetCursorPos(wheelPoint.X, wheelPoint.Y);
        // MOUSEEVENTF_WHEEL with -360, three notches of 120 toward the user, scrolls down.
        mouse_event(0x0800, 0, 0, unchecked((uint)-360), UIntPtr.Zero);
        await Task.Delay(400);
        var wheelResult = await core.ExecuteScriptAsync(
            "document.querySelector('.app-main').scrollTop");
        // The raw result is a bare number, parsed with the invariant culture so a decimal point
        // reads the same on every locale.
        measurements["wheelScrollTop"] = double.Parse(
            wheelResult, System.Globalization.CultureInfo.InvariantCulture);
        payload["desktopSurface"] = measurements;
        await Task.Delay(350);
        CaptureWindow("smoke-dashboard-scroll.png");
        // A sample release drives the update dialog so its shape and buttons can be checked
        // without a real update.
        var release = new ReleaseInfo
        {
            versionName = "1.0.6",
            releaseNotes = new[]
            {
                "Une interface plus simple et des fenêtres arrondies.",
                "Les outils de réunion sont regroupés dans Plus."
            }
        };
        using (var dialog = new UpdateDialog("1.0.5", release, false))
        {
            dialog.Show(this);
            dialog.Activate();
            await Task.Delay(250);
            payload["roundedUpdateDialog"] = WindowShape.HasFourRoundedCorners(dialog);
            payload["roundedUpdateButtons"] = dialog.Controls
                .OfType<RoundedButton>().Count() == 2;
            // A button passes when its top-left and bottom-right pixels match the dialog
            // background, which means its corners are drawn round with the parent colour.
            payload["roundedButtonBackground"] = dialog.Controls
                .OfType<RoundedButton>().All(button =>
                {
                    using var image = new Bitmap(button.Width, button.Height);
                    button.DrawToBitmap(image,
                        new Rectangle(0, 0, button.Width, button.Height));
                    return image.GetPixel(0, 0).ToArgb() == dialog.BackColor.ToArgb() &&
                        image.GetPixel(button.Width - 1, button.Height - 1).ToArgb() ==
                        dialog.BackColor.ToArgb();
                });
            using (var image = new Bitmap(dialog.Width, dialog.Height))
            {
                using var graphics = Graphics.FromImage(image);
                graphics.CopyFromScreen(dialog.Location, System.Drawing.Point.Empty, dialog.Size);
                image.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "smoke-update-dialog.png"));
            }
            dialog.Close();
        }
        // The gate is shown and then hidden again; the check records that showing it disables the
        // view.
        SetUpdateRequired(true);
        payload["mandatoryUpdateBlocksContent"] =
            updateGate.Visible && !view.Enabled;
        SetUpdateRequired(false);
    }
    /// <summary>
    /// Forces the fixture sidebar into a 264-pixel column, then at zooms from 1 to 2 checks that
    /// the header width is within 1 pixel and that the rail colour continues from header to page.
    /// Any mismatch throws, and payload gets no sidebarAlignment.
    /// </summary>
    private async Task CheckSidebarAlignment(
        CoreWebView2 core, Dictionary<string, object?> payload)
    {
        await core.ExecuteScriptAsync(
            "(()=>{const shell=document.querySelector('.app-shell');shell.style.display='grid';shell.style.gridTemplateColumns='264px minmax(0,1fr)';" +
            "const sidebar=document.querySelector('.app-sidebar');sidebar.style.cssText='display:flex;position:relative;width:264px;height:100%;background:#0c0e2e;border-right:0';" +
            "document.querySelector('.app-main').style.marginLeft='0';})()");
        var result = new List<dynamic>();
        try
        {
            foreach (var zoom in new double[] { 1, 1.25, 1.50, 1.75, 2 })
            {
                view.ZoomFactor = zoom;
                await Task.Delay(250);
                await AlignHeaderSidebar();
                var raw = await core.ExecuteScriptAsync(
                    "(()=>{const r=document.querySelector('.app-sidebar').getBoundingClientRect();return [r.right,innerWidth];})()");
                var value = new JavaScriptSerializer().Deserialize<double[]>(raw)!;
                // Uses the same conversion as AlignHeaderSidebar: at zoom 1.25 with 1100 device
                // pixels the viewport is 880 CSS pixels, so 264 * 1100 / 880 = 330.
                var expected = (int)Math.Round(value[0] * view.ClientSize.Width / value[1]);
                if (Math.Abs(header.SidebarWidthPixels - expected) > 1)
                    throw new InvalidOperationException("Header/sidebar width mismatch at " + zoom);
                using var top = new Bitmap(header.Width, header.Height);
                using var preview = new MemoryStream();
                header.DrawToBitmap(top, new Rectangle(0, 0, top.Width, top.Height));
                await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, preview);
                preview.Position = 0;
                using var webView = new Bitmap(preview);
                using var combined = new Bitmap(top.Width, top.Height + webView.Height);
                // Samples 3 pixels inside the sidebar edge, near the header's bottom and at the
                // page's top, mapped into preview coordinates in case the preview width differs
                // from the header's.
                var sampleX = Math.Min(expected - 3, top.Width - 1);
                var webViewX = Math.Max(0, Math.Min(webView.Width - 1,
                    (int)Math.Round(sampleX * (double)webView.Width / top.Width)));
                if (sampleX <= 0 || top.GetPixel(sampleX, top.Height - 5).ToArgb() !=
                        WindowHeader.SidebarRail.ToArgb() ||
                    webView.GetPixel(webViewX, 3).ToArgb() !=
                        WindowHeader.SidebarRail.ToArgb())
                    throw new InvalidOperationException("Sidebar rail is discontinuous at " + zoom);
                using (var graphics = Graphics.FromImage(combined))
                {
                    graphics.DrawImageUnscaled(top, 0, 0);
                    // The preview is scaled to the header's width so both parts of the saved image
                    // share one horizontal scale.
                    graphics.DrawImage(webView, new Rectangle(0, top.Height, top.Width, webView.Height));
                }
                combined.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "smoke-sidebar-" + ((int)(zoom * 100)) + ".png"));
                result.Add(new { zoom, expected,
                    actual = header.SidebarWidthPixels, ok = true });
            }
            payload["sidebarAlignment"] = result;
        }
        finally
        {
            // Zoom returns to 1 and the header is remeasured even when a check throws.
            view.ZoomFactor = 1;
            await AlignHeaderSidebar();
        }
    }
    /// <summary>
    /// Activates and repaints first so the screen copy shows this window rather than whatever
    /// covered it.
    /// </summary>
    private void CaptureWindow(string filename)
    {
        Activate();
        Refresh();
        using var image = new Bitmap(Width, Height);
        using var graphics = Graphics.FromImage(image);
        graphics.CopyFromScreen(Location, System.Drawing.Point.Empty, Size);
        image.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filename));
    }
    /// <summary>
    /// Cycles through the maximized, normal and minimized states, then restores the original one.
    /// The maximized window must have no Region, and the normal one must have four rounded corners.
    /// </summary>
    private bool CheckWindowControls()
    {
        var previous = WindowState;
        WindowState = FormWindowState.Maximized;
        var maximized = WindowState == FormWindowState.Maximized && Region is null;
        WindowState = FormWindowState.Normal;
        var restored = WindowState == FormWindowState.Normal &&
            WindowShape.HasFourRoundedCorners(this);
        WindowState = FormWindowState.Minimized;
        var minimized = WindowState == FormWindowState.Minimized;
        WindowState = previous;
        return maximized && restored && minimized;
    }

    /// <summary>
    /// Rechecks the URL, hands it to the default browser, and sets paymentOpened so the next
    /// activation reloads the page.
    /// </summary>
    private void OpenPayment(string url)
    {
        if (!UrlPolicy.IsPayment(url)) return;
        paymentOpened = true;
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        status.Text = "Paiement ouvert dans votre navigateur. Revenez ici après le paiement.";
    }

    /// <summary>
    /// Entering saves the state and normal bounds (RestoreBounds when maximized), removes the
    /// header row and covers the whole monitor as a topmost normal window. Leaving restores the
    /// bounds first and the saved state last.
    /// </summary>
    private void SetPageFullScreen(bool on)
    {
        // Repeated notifications with the same value are ignored, so the saved bounds are not
        // overwritten.
        if (on == pageFullScreen) return;
        pageFullScreen = on;
        if (on)
        {
            previousState = WindowState;
            previousBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            header.Visible = false;
            frame.RowStyles[0].Height = 0;
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromControl(this).Bounds;
            TopMost = true;
        }
        else
        {
            TopMost = false;
            header.Visible = true;
            frame.RowStyles[0].Height = (float)Math.Round(64 * WindowShape.Dpi(this) / 96.0);
            Bounds = previousBounds;
            WindowState = previousState;
        }
    }

    /// <summary>
    /// Shows a small modal prompt. UrlPolicy.MeetingLink turns the text into a meeting address, and
    /// any text it rejects produces an error message. Accepted links go through Navigate, so a
    /// meeting in progress is confirmed before leaving.
    /// </summary>
    private void JoinMeeting()
    {
        using var dialog = new Form
        {
            Text = "Rejoindre une réunion",
            Size = new(510, 195),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var label = new Label
        {
            Text = "Colle le lien PelraVo ou le code de la réunion :",
            Left = 20,
            Top = 20,
            Width = 455
        };
        var input = new TextBox { Left = 20, Top = 50, Width = 455 };
        var button = new Button
        {
            Text = "Rejoindre",
            DialogResult = DialogResult.OK,
            Left = 350,
            Top = 92,
            Width = 125
        };
        dialog.Controls.AddRange(new Control[] { label, input, button });
        dialog.AcceptButton = button;
        // Closing the dialog any way other than the button leaves everything unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var url = UrlPolicy.MeetingLink(input.Text);
        if (url is null)
        {
            MessageBox.Show(
                this,
                "Utilisez un lien officiel PelraVo ou un code comme abc-defg-hij.",
                "PelraVo");
            return;
        }
        Navigate(url);
    }
}
