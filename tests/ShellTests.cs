/*
 * Drives whole MainWindow instances on the shared UI thread from Ui, with the site answering
 * through the proxy and its request log showing which pages were actually fetched. Each test opens
 * a Shell, waits for the start page, then acts through the CoreWebView2 or the header buttons. It
 * then asserts on the source, status text, colors, or private fields read by reflection. Dialogs
 * are handled by starting Ui.Answer before the action that shows them and awaiting it afterwards.
 * Two tests run the program as a separate process, and two put a file where the browser profile
 * folder goes so the browser cannot start.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace PelraVo.Tests
{
    /// <summary>The jobs of the shell, each through a MainWindow as Program builds it.</summary>
    public class ShellTests
    {
        /// <summary>
        /// Loading this address puts the shell into its meeting state, which the close, refresh and
        /// header-color tests rely on.
        /// </summary>
        private const string Room = "https://www.pelravo.com/room/abc-defg-hij";

        /// <summary>
        /// The trailing space matches the path only when nothing follows it, so a request for
        /// /application with a query string is not counted.
        /// </summary>
        private static int HomeRequests() => Ui.SiteLog().Count(line => line.Contains("GET /application "));

        [Fact]
        public void Start_LoadsTheStartPageInTheMigratedProfile()
        {
            // Seeds a profile at the legacy location with one file, whose move the test then
            // checks.
            var legacy = Path.Combine(Ui.Data, "DrariTia", "Profile");
            // A profile already in the new folder would win over the legacy one.
            if (Directory.Exists(Path.Combine(Ui.Data, "PelraVo", "Profile"))) Directory.Delete(Path.Combine(Ui.Data, "PelraVo", "Profile"), true);
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "cookies"), "session");
            Ui.Run(async () =>
            {
                // Opening waits for the start page, so the assertions below see the state after
                // migration, not during it.
                using var shell = await Ui.Open();
                Assert.Contains(Ui.SiteLog(), line => line.Contains("GET /application "));
                Assert.Equal("PelraVo · connexion sécurisée", shell.Status);
                // The cookies file ends up in the new profile folder and the whole legacy
                // application folder is removed, not just its Profile subfolder.
                Assert.True(File.Exists(Path.Combine(Ui.Data, "PelraVo", "Profile", "cookies")));
                Assert.False(Directory.Exists(Path.Combine(Ui.Data, "DrariTia")));
            });
        }

        [Fact]
        public void Closing_DuringAMeeting_AsksAndNoKeepsTheWindow()
        {
            Ui.Run(async () =>
            {
                using var shell = await Ui.Open();
                shell.Core.Navigate(Room);
                await shell.Loaded(Room);
                // The answer task must start before Close. The prompt is modal, so Close only
                // returns after the polling task, which runs in the prompt's message loop, clicks
                // No.
                var prompt = Ui.Answer("No");
                shell.Window.Close();
                await prompt;
                Assert.False(shell.Window.IsDisposed);
                prompt = Ui.Answer("Yes");
                shell.Window.Close();
                await prompt;
                // Disposal can finish after the prompt returns, so this polls instead of asserting
                // right away.
                await Ui.Until(() => shell.Window.IsDisposed, "window closed");
            });
        }

        [Fact]
        public void NavigationRules_LetOnlyOfficialPagesIn()
        {
            Ui.Run(async () =>
            {
                using var shell = await Ui.Open();
                shell.Core.Navigate("https://example.org/");
                // A cancelled navigation raises nothing to await, so the test waits a fixed time
                // before checking that the source is still home. The site log then shows the
                // foreign host was never requested.
                await Task.Delay(500);
                Assert.Equal(Ui.Home, shell.Core.Source);
                Assert.DoesNotContain(Ui.SiteLog(), line => line.Contains("example.org"));
                shell.Core.Navigate("https://www.pelravo.com/contact");
                await shell.Loaded("https://www.pelravo.com/contact");

                // Frames may load official pages and about:blank but not foreign ones.
                Assert.True(shell.Core.NavigateFrame("https://pelravo.com/frame"));
                Assert.True(shell.Core.NavigateFrame("about:blank"));
                Assert.False(shell.Core.NavigateFrame("https://example.org/frame"));

                // Downloads are allowed from official addresses and from official blob URLs.
                Assert.True(shell.Core.StartDownload("https://www.pelravo.com/ressources/guide.pdf"));
                Assert.True(shell.Core.StartDownload("blob:https://www.pelravo.com/4f1c"));
                Assert.False(shell.Core.StartDownload("https://example.org/guide.pdf"));

                Assert.True(shell.Core.RequestScreenCapture("https://www.pelravo.com/room/abc-defg-hij"));
                Assert.False(shell.Core.RequestScreenCapture("https://example.org/"));

                // Camera and microphone on an official page ask the user: Yes allows and No
                // denies. A foreign origin is denied with no prompt, and geolocation is left at
                // Default for the browser to decide.
                var allow = Ui.Answer("Yes");
                Assert.Equal(CoreWebView2PermissionState.Allow, shell.Core.RequestPermission("https://www.pelravo.com/", CoreWebView2PermissionKind.Camera));
                await allow;
                var deny = Ui.Answer("No");
                Assert.Equal(CoreWebView2PermissionState.Deny, shell.Core.RequestPermission("https://www.pelravo.com/", CoreWebView2PermissionKind.Microphone));
                await deny;
                Assert.Equal(CoreWebView2PermissionState.Deny, shell.Core.RequestPermission("https://example.org/", CoreWebView2PermissionKind.Camera));
                Assert.Equal(CoreWebView2PermissionState.Default, shell.Core.RequestPermission("https://www.pelravo.com/", CoreWebView2PermissionKind.Geolocation));

                // New windows: never opened; a user's official one loads in the shell.
                Assert.True(shell.Core.RequestNewWindow("https://www.pelravo.com/profil", false));
                // A new window not started by the user is still handled, since the call returns
                // true, but the current page stays.
                await Task.Delay(500);
                Assert.Equal("https://www.pelravo.com/contact", shell.Core.Source);
                // A user-started request for an official page loads it in the shell itself.
                Assert.True(shell.Core.RequestNewWindow("https://www.pelravo.com/profil", true));
                await shell.Loaded("https://www.pelravo.com/profil");
            });
        }

        [Fact]
        public void Meeting_ChangesTheLookAndLeavingAsks()
        {
            Ui.Run(async () =>
            {
                using var shell = await Ui.Open();
                shell.Core.Navigate(Room);
                await shell.Loaded(Room);
                Assert.Equal("PelraVo · réunion en cours", shell.Status);
                // During a meeting the header switches to this dark color.
                Assert.Equal(Color.FromArgb(20, 23, 53).ToArgb(), shell.Header.BackColor.ToArgb());
                // Taking the log length before clicking lets the test show that declining the
                // prompt sent no request at all.
                var requests = Ui.SiteLog().Length;
                var prompt = Ui.Answer("No");
                shell.HeaderButton("Actualiser").PerformClick();
                await prompt;
                await Task.Delay(500);
                Assert.Equal(requests, Ui.SiteLog().Length);
                // The room is still shown, so No really cancelled the refresh.
                Assert.Equal(Room, shell.Core.Source);
            });
        }

        [Fact]
        public void Offline_ShowsTheFailedSectionAndClearsOnLoad()
        {
            Ui.Run(async () =>
            {
                using var shell = await Ui.Open();
                // The site is restarted in finally so later tests have it even if the wait for the
                // offline view times out.
                Ui.StopSite();
                try
                {
                    shell.Core.Navigate("https://www.pelravo.com/mes-reunions");
                    await Ui.Until(() => shell.Offline.Visible, "offline view");
                }
                finally { Ui.StartSite(); }
                // The offline view names the section of the failed address, not of the page that
                // was shown before.
                var labels = Ui.Find<Label>(shell.Offline).Select(label => label.Text).ToArray();
                Assert.Contains("Mes réunions", labels);
                Assert.Contains("Connexion à PelraVo indisponible", labels);
                var tabs = Ui.Find<Button>(shell.Offline).ToArray();
                Assert.Equal(Color.FromArgb(233, 236, 252).ToArgb(), tabs.Single(tab => tab.Text == "Mes réunions").BackColor.ToArgb());
                // While offline the browser view is disabled and the reconnect timer runs.
                Assert.False(shell.View.Enabled);
                Assert.True(Ui.Field<System.Windows.Forms.Timer>(shell.Window, "reconnectTimer").Enabled);

                // Clicking the home tab loads the start page once the site is back and enables the
                // view again.
                tabs.Single(tab => tab.Text == "Accueil").PerformClick();
                await shell.Loaded(Ui.Home);
                Assert.True(shell.View.Enabled);
            });
        }

        [Fact]
        public void PageFullScreen_CoversTheScreenAndRestores()
        {
            Ui.Run(async () =>
            {
                using var shell = await Ui.Open();
                // Bounds are recorded first so the test can check that leaving full screen
                // restores them exactly.
                var bounds = shell.Window.Bounds;
                shell.Core.SetFullScreen(true);
                Assert.False(shell.Header.Visible);
                Assert.True(shell.Window.TopMost);
                // Full screen hides the header, sets TopMost and fills the bounds of the screen
                // showing the window.
                Assert.Equal(Screen.FromControl(shell.Window).Bounds, shell.Window.Bounds);
                shell.Core.SetFullScreen(false);
                Assert.True(shell.Header.Visible);
                Assert.False(shell.Window.TopMost);
                Assert.Equal(bounds, shell.Window.Bounds);
            });
        }

        [Fact]
        public void Payment_IsNotLoadedAndReloadsOnActivation()
        {
            Ui.Run(async () =>
            {
                using var shell = await Ui.Open();
                shell.Core.Navigate("https://checkout.saspay.me/pay/abonnement");
                // Mono can't hand a URL to the system browser: Process.Start throws after the mark.
                await Ui.Until(() => Ui.Field<bool>(shell.Window, "paymentOpened"), "payment marked");
                // The checkout page is never loaded in the view, which stays on the start page.
                Assert.Equal(Ui.Home, shell.Core.Source);
                var requests = HomeRequests();
                // OnActivated is protected, so reflection calls it as if the user came back to the
                // window. This triggers the start-page reload and clears the paymentOpened mark.
                typeof(Form).GetMethod("OnActivated", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(shell.Window, new object[] { EventArgs.Empty });
                await Ui.Until(() => HomeRequests() > requests, "reload");
                Assert.False(Ui.Field<bool>(shell.Window, "paymentOpened"));
            });
        }

        [Fact]
        public void StatusLine_ShowsInTheHeaderAndActualiserReloads()
        {
            Ui.Run(async () =>
            {
                using var shell = await Ui.Open();
                using var before = new Bitmap(shell.Header.Width, shell.Header.Height);
                shell.Header.DrawToBitmap(before, new Rectangle(Point.Empty, before.Size));
                // FailProcess makes the browser report a failed process, which sets the
                // interrupted-connection text.
                shell.Core.FailProcess();
                Assert.Equal("La connexion a été interrompue. Utilise Actualiser pour réessayer.", shell.Status);
                using var after = new Bitmap(shell.Header.Width, shell.Header.Height);
                shell.Header.DrawToBitmap(after, new Rectangle(Point.Empty, after.Size));
                // At least one pixel column of the header differs after the failure, which shows
                // the status text is drawn in the header.
                Assert.Contains(Enumerable.Range(0, before.Width),
                    x => Enumerable.Range(0, before.Height).Any(y => before.GetPixel(x, y) != after.GetPixel(x, y)));

                var requests = HomeRequests();
                // Outside a meeting, Actualiser reloads without a prompt, and a successful load
                // brings back the secure-connection status.
                shell.HeaderButton("Actualiser").PerformClick();
                await Ui.Until(() => HomeRequests() > requests, "reload");
                await shell.Loaded(Ui.Home);
                Assert.Equal("PelraVo · connexion sécurisée", shell.Status);
            });
        }

        [Fact]
        public void JoinMeeting_OpensTheRoomOrGivesTheHint()
        {
            Ui.Run(async () =>
            {
                using var shell = await Ui.Open();
                // Both answer tasks start before the click. Each polls for its own button, and the
                // hint appears only after the join dialog closes with an invalid code, so the view
                // stays on home.
                var join = Ui.Answer("Rejoindre", dialog => Ui.Find<TextBox>(dialog).Single().Text = "pas un code");
                var hint = Ui.Answer("OK");
                shell.HeaderButton("Rejoindre une réunion").PerformClick();
                await join;
                await hint;
                Assert.Equal(Ui.Home, shell.Core.Source);

                // A valid code is turned into the room address on the www host, which then loads.
                join = Ui.Answer("Rejoindre", dialog => Ui.Find<TextBox>(dialog).Single().Text = "abc-defg-hij");
                shell.HeaderButton("Rejoindre une réunion").PerformClick();
                await join;
                await shell.Loaded(Room);
            });
        }

        [Fact]
        public void SignInCallbackStart_OpensTheConfirmPageOfTheFirstValidArgument()
        {
            Ui.Run(async () =>
            {
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelraVo.exe");
                // The first argument has a five-character code, while the second is valid and
                // carries a suite. The assertion looks for the second argument's code with the
                // suite escaped.
                using var program = System.Diagnostics.Process.Start("mono", $"\"{exe}\" draritia-native://auth-complete?code=court " +
                    "\"draritia-native://auth-complete?code=abcd1234efgh&suite=/mes-reunions\" draritia-native://auth-complete?code=zzzz9999zzzz");
                try
                {
                    await Ui.Until(() => Ui.SiteLog().Any(line => line.Contains("GET /auth/confirm?")), "confirm page");
                    Assert.Contains(Ui.SiteLog(), line => line.Contains("GET /auth/confirm?code=abcd1234efgh&suite=%2Fmes-reunions "));
                }
                finally { program.Kill(); }
            });
        }

        [Fact]
        public void GoogleLink_IsCancelledInTheView()
        {
            Ui.Run(async () =>
            {
                using var shell = await Ui.Open();
                var authorize = "https://your_project_ref.supabase.co/auth/v1/authorize?provider=google";
                // The custom-scheme address is cancelled in the view; only the message box shows
                // and the source stays on the start page.
                shell.Core.Navigate("draritia-native://google?url=" + Uri.EscapeDataString(authorize));
                // Mono can't hand the URL to the system browser: its message box tells so.
                var failed = Ui.Answer("OK");
                await failed;
                Assert.Equal(Ui.Home, shell.Core.Source);
            });
        }

        /// <summary>A file where the profile folder should be: the browser cannot start.</summary>
        private static void BlockProfile(string name, Action run)
        {
            // Any existing profile folder is removed and its parent created, so an empty file can
            // take the folder's path. The file is deleted in finally so later tests can create the
            // profile again.
            var profile = Path.Combine(Ui.Data, "PelraVo", name);
            if (Directory.Exists(profile)) Directory.Delete(profile, true);
            Directory.CreateDirectory(Path.GetDirectoryName(profile));
            File.WriteAllText(profile, "");
            try { run(); }
            finally { File.Delete(profile); }
        }

        [Fact]
        public void BrowserFailure_OffersTheRuntimeDownloadAndCloses()
        {
            BlockProfile("Profile", () => Ui.Run(async () =>
            {
                // The answer starts before Show, since the runtime-download question appears as
                // soon as the browser fails. Answering No closes the window, which the poll waits
                // for.
                var prompt = Ui.Answer("No");
                var window = new DrariTia.MainWindow(false);
                window.Show();
                await prompt;
                await Ui.Until(() => window.IsDisposed, "window closed");
            }));
        }

        [Fact]
        public void SmokeRun_WithoutBrowser_WritesTheErrorAndExitsWithOne()
        {
            var error = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smoke-error.txt");
            // The old error file is deleted first, so reading it afterwards proves this run wrote
            // it.
            File.Delete(error);
            BlockProfile("SmokeProfile", () =>
            {
                using var program = System.Diagnostics.Process.Start("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelraVo.exe")}\" --smoke-test");
                // The smoke run must exit within 60 seconds with exit code 1 when the browser
                // cannot start.
                Assert.True(program.WaitForExit(60_000));
                Assert.Equal(1, program.ExitCode);
            });
            // The run writes exactly this message and nothing else.
            Assert.Equal("WebView2 initialization failed.", File.ReadAllText(error));
        }
    }
}
