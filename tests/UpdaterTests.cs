/*
 * Tests the update flow end to end by writing installers into Ui.Downloads under versioned names,
 * opening a shell, and registering dialog answers before the action that raises each dialog. The
 * answers read label texts or change the served bytes mid-flow. UpdaterTests cover the up-to-date
 * message, bytes that change between the check and the download, and the gate shown when 1.0.6
 * through 1.0.9 are all published. UpdateInstallTests checks the written installer and the
 * arguments it receives. Both classes clear Ui.Downloads on Dispose so each test sees only what it
 * publishes, and InstallLast runs the install collection after every other.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using DrariTia;
using Xunit;
using Xunit.Abstractions;

namespace PelraVo.Tests
{
    /// <summary>Updates through the Updater as MainWindow builds and calls it, against the release stand-in.</summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Folder under Ui.Data holding per-update subfolders, which tests count or search for
        /// arguments.txt.
        /// </summary>
        internal static readonly string Updates = Path.Combine(Ui.Data, "PelraVo", "Updates");

        public void Dispose()
        {
            // Deletes every published installer so the next test's check starts from an empty
            // folder.
            foreach (var file in Directory.GetFiles(Ui.Downloads)) File.Delete(file);
        }

        /// <summary>
        /// For example, version 1.0.6 becomes pelravo-setup-1.0.6-x64.exe, and publishing the same
        /// version again overwrites that file.
        /// </summary>
        internal static void Publish(string version, byte[] bytes) =>
            File.WriteAllBytes(Path.Combine(Ui.Downloads, "pelravo-setup-" + version + "-x64.exe"), bytes);

        internal static string[] Texts(Form dialog) => Ui.Find<Label>(dialog).Select(label => label.Text).ToArray();

        /// <summary>
        /// Returns 0 while the folder doesn't exist yet, so before-and-after counts still compare
        /// on a fresh run.
        /// </summary>
        private static int Folders() => Directory.Exists(Updates) ? Directory.GetDirectories(Updates).Length : 0;

        /// <summary>The check that runs 1.5 s after start is over.</summary>
        private static System.Threading.Tasks.Task StartupCheck(Shell shell)
        {
            // Waits until a check has been recorded and the private busy flag is false, so
            // navigation afterwards doesn't race the startup check.
            var updater = Ui.Field<Updater>(shell.Window, "updater");
            return Ui.Until(() => updater.LastCheck > DateTime.MinValue && !Ui.Field<bool>(updater, "busy"), "startup check");
        }

        [Fact]
        public void NoInstaller_UpdateLinkSaysUpToDate()
        {
            Ui.Run(async () =>
            {
                using var shell = await Ui.Open();
                await StartupCheck(shell);
                string[] texts = null;
                // Registered before navigating, because the navigation is what makes the dialog
                // appear.
                var message = Ui.Answer("Continuer", dialog => texts = Texts(dialog));
                shell.Core.Navigate("draritia-native://updates");
                await message;
                Assert.Contains("Ton logiciel est à jour", texts);
            });
        }

        [Fact]
        public void MismatchedBytes_OfferRetryAndLeaveNoFile()
        {
            Ui.Run(async () =>
            {
                using var shell = await Ui.Open();
                await StartupCheck(shell);
                var folders = Folders();
                // Publishes 4096 zero bytes so the check finds a 1.0.6 release.
                Publish("1.0.6", new byte[4096]);
                // Between the release read and the download, the served bytes change.
                var offer = Ui.Answer("Mettre à jour", _ => Publish("1.0.6", Enumerable.Repeat((byte)7, 4096).ToArray()));
                string[] texts = null;
                var retry = Ui.Answer("Fermer", dialog => texts = Texts(dialog));
                shell.Core.Navigate("draritia-native://updates");
                await offer;
                await retry;
                Assert.Contains("La mise à jour n’a pas abouti", texts);
                // A failed download leaves no extra folder under Updates.
                Assert.Equal(folders, Folders());
                Assert.False(shell.Window.IsDisposed);
            });
        }

        [Fact]
        public void FourReleasesBehind_TheGateCoversThePage()
        {
            // Published before the shell opens, because the startup check is what raises the
            // gate's dialog.
            foreach (var version in new[] { "1.0.6", "1.0.7", "1.0.8" }) Publish(version, new byte[16]);
            Publish("1.0.9", new byte[4096]);
            Ui.Run(async () =>
            {
                var covered = false;
                var offer = Ui.Answer("Fermer PelraVo", _ =>
                {
                    var window = Application.OpenForms.OfType<MainWindow>().Single();
                    var gate = Ui.Field<Panel>(window, "updateGate");
                    // Covered means the gate is visible, the WebView2 is disabled, and the gate is
                    // at child index 0, which in WinForms is the top of the z-order.
                    covered = gate.Visible && !Ui.Find<Microsoft.Web.WebView2.WinForms.WebView2>(window).Single().Enabled
                        && gate.Parent.Controls.GetChildIndex(gate) == 0;
                });
                using var shell = await Ui.Open();
                await offer;
                Assert.True(covered);
                // Answering "Fermer PelraVo" refuses the update, after which the window is
                // expected to be disposed.
                await Ui.Until(() => shell.Window.IsDisposed, "refusing closes the shell");
            });
        }
    }

    /// <summary>
    /// The install ends with Application.Exit, which Mono's Forms don't fully recover from in
    /// one process: InstallLast runs this class after all the others.
    /// </summary>
    public class UpdateInstallTests : IDisposable
    {
        public void Dispose()
        {
            foreach (var file in Directory.GetFiles(Ui.Downloads)) File.Delete(file);
        }

        [Fact]
        public void NewerInstaller_IsOfferedCheckedWrittenAndStarted()
        {
            // Installer.exe from the test output folder is published, and the test then waits for
            // an arguments.txt beside the written PelraVo-Setup.exe.
            var installer = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe"));
            UpdaterTests.Publish("1.0.6", installer);
            Ui.Run(async () =>
            {
                string[] texts = null;
                var offer = Ui.Answer("Mettre à jour", dialog => texts = UpdaterTests.Texts(dialog));
                using var shell = await Ui.Open();
                await offer;
                Assert.Contains("1.0.6", texts);
                string arguments = null;
                await Ui.Until(() => (arguments = Directory.Exists(UpdaterTests.Updates)
                    ? Directory.GetFiles(UpdaterTests.Updates, "arguments.txt", SearchOption.AllDirectories).FirstOrDefault() : null) != null, "installer started");
                // The file can exist before its text is written, so the test waits again for
                // non-empty content.
                await Ui.Until(() => File.ReadAllText(arguments).Length > 0, "installer arguments");
                Assert.Equal("/SILENT /SUPPRESSMSGBOXES /NORESTART /SP- /DRARITIAUPDATE=1", File.ReadAllText(arguments));
                // The written setup has to match the published bytes exactly.
                Assert.Equal(installer, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(arguments), "PelraVo-Setup.exe")));
                await Ui.Until(() => shell.Window.IsDisposed, "shell exited");
            });
        }
    }

    public class InstallLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(collection => collection.DisplayName.EndsWith("." + nameof(UpdateInstallTests)));
    }
}
