/*
 * Looks for a newer release, offers it, and downloads, verifies and starts the installer before
 * exiting. Check refuses to overlap itself and does nothing during a meeting. It fetches the
 * release metadata without following redirects, reports whether the update is mandatory through
 * setRequired, and passes accepted releases to Download. Failures stay silent for automatic
 * checks. When the check is manual or the update is required, failures raise a retry prompt, and
 * declining a required update closes the owner. Download holds the whole file in memory, checks
 * its size and SHA-256, writes it to a fresh folder and runs it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DrariTia
{
    internal sealed class Updater
    {
        /// <summary>
        /// Prevents a second Check from starting while one is still awaiting. The finally block
        /// resets it whatever the outcome.
        /// </summary>
        private bool busy;
        private readonly Form owner;
        private readonly Func<bool> inMeeting;
        private readonly Action<bool> setRequired;

        public bool Required { get; private set; }

        private static Version Installed
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
            }
        }
        /// <summary>
        /// Stored in UTC and set only when a check actually starts, not when it is skipped for
        /// being busy or in a meeting.
        /// </summary>
        public DateTime LastCheck { get; private set; } = DateTime.MinValue;
        public Updater(Form owner, Func<bool> inMeeting, Action<bool> setRequired)
        {
            this.owner = owner;
            this.inMeeting = inMeeting;
            this.setRequired = setRequired;
        }

        public async Task Check(bool manual)
        {
            if (busy || owner.IsDisposed) return;
            // The meeting test comes before busy is set. A manual request gets an explanation; an
            // automatic one is silently skipped.
            if (inMeeting())
            {
                if (manual) Message("Réunion en cours", "Terminez votre réunion avant d’installer une mise à jour.", false);
                return;
            }
            busy = true;
            LastCheck = DateTime.UtcNow;
            try
            {
                bool retry;
                do
                {
                    retry = false;
                    try
                    {
                        // With redirects turned off, a 3xx response fails EnsureSuccessStatusCode
                        // and is handled like any other failure. The same client, with its
                        // 90-second timeout, is also used by Download.
                        using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(90) })
                        using (var response = await client.GetAsync(UrlPolicy.ReleaseEndpoint))
                        {
                            if (response.StatusCode == HttpStatusCode.NoContent)
                            {
                                // When an update is already known to be required, a missing
                                // release counts as an error, so the retry prompt appears instead
                                // of the "up to date" message.
                                if (Required) throw new InvalidDataException("Version requise indisponible.");
                                if (manual) Message("Ton logiciel est à jour", "Tu utilises la dernière version disponible de PelraVo.", false);
                                return;
                            }
                            response.EnsureSuccessStatusCode();
                            var release = ReleaseInfo.Parse(await response.Content.ReadAsStringAsync());
                            // Required is stored before the version comparison and keeps its value
                            // between checks. That stored value is what makes a later 204 response
                            // an error.
                            Required = release.IsRequired(Installed);
                            setRequired(Required);
                            if (release.Version <= Installed)
                            {
                                if (manual) Message("Ton logiciel est à jour", "PelraVo " + Installed + " est la dernière version disponible.", false);
                                return;
                            }
                            // A meeting may have started while the request was running.
                            if (inMeeting()) return;
                            using (var decision = new UpdateDialog(Installed.ToString(), release, Required))
                            {
                                // Any result other than OK, such as Later or a close, ends the
                                // check. For a required update it also closes the main window.
                                if (decision.ShowDialog(owner) != DialogResult.OK)
                                {
                                    if (Required) owner.Close();
                                    return;
                                }
                            }
                            // Download is awaited inside the using blocks, so the client stays
                            // alive for the installer request.
                            await Download(client, release);
                        }
                    }
                    catch (Exception)
                    {
                        // This handler receives network errors, FormatException from Parse and
                        // InvalidDataException from Download.
                        if (owner.IsDisposed) return;
                        if (manual || Required)
                        {
                            var choice = Message("La mise à jour n’a pas abouti", "Vérifiez votre connexion puis réessayez. Aucun fichier incomplet ne sera installé.", true);
                            // Retry is only possible from the error message's primary button. The
                            // loop then repeats the whole check from the metadata request.
                            retry = choice == DialogResult.Retry;
                            if (!retry && Required) owner.Close();
                        }
                    }
                } while (retry && !owner.IsDisposed);
            }
            finally { busy = false; }
        }

        private DialogResult Message(string title, string text, bool error)
        {
            // A null release makes the dialog show the current version on both sides, although
            // SetMessage hides that panel.
            using (var dialog = new UpdateDialog(Installed.ToString(), null, Required))
            {
                dialog.SetMessage(title, text, error, Required);
                return dialog.ShowDialog(owner);
            }
        }

        private async Task Download(HttpClient client, ReleaseInfo release)
        {
            string folder = null;
            using (var progress = new UpdateDialog(Installed.ToString(), release, Required))
            {
                progress.BeginDownload();
                // The window is shown modelessly so the awaited reads can continue. Its
                // FormClosing guard keeps the user from closing it meanwhile.
                progress.Show(owner);
                try
                {
                    using (var response = await client.GetAsync(release.url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        // The declared size is checked only when the server sends a Content-Length
                        // header.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.bytes)
                            throw new InvalidDataException("Taille inattendue.");
                        using (var input = await response.Content.ReadAsStreamAsync())
                        using (var buffer = new MemoryStream())
                        {
                            var chunk = new byte[64 * 1024];
                            int read;
                            while ((read = await input.ReadAsync(chunk, 0, chunk.Length)) > 0)
                            {
                                // Reading stops once the data would exceed the expected size.
                                // Combined with Parse's 50 MiB cap, this bounds the memory buffer.
                                if (buffer.Length + read > release.bytes) throw new InvalidDataException("Taille dépassée.");
                                await buffer.WriteAsync(chunk, 0, read);
                                // Example: 12,582,912 of 25,165,824 bytes gives 50. The
                                // multiplication happens on long values before dividing.
                                progress.Report((int)Math.Min(100, buffer.Length * 100 / release.bytes));
                            }
                            var bytes = buffer.ToArray();
                            // After reading, the size must match exactly and the SHA-256 digest
                            // must match release.sha256.
                            if (bytes.Length != release.bytes || !ReleaseInfo.Matches(bytes, release.sha256))
                                throw new InvalidDataException("La vérification du fichier a échoué.");
                            // Returning here leaves nothing on disk, because folder is still null.
                            if (owner.IsDisposed || inMeeting()) return;
                            // Each download gets a new random folder under local application data,
                            // so earlier files are never reused.
                            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "PelraVo", "Updates", Guid.NewGuid().ToString("N"));
                            Directory.CreateDirectory(folder);
                            var installer = Path.Combine(folder, "PelraVo-Setup.exe");
                            File.WriteAllBytes(installer, bytes);
                            progress.FinishProgress();
                            Process.Start(new ProcessStartInfo(installer, "/SILENT /SUPPRESSMSGBOXES /NORESTART /SP- /DRARITIAUPDATE=1") { UseShellExecute = true });
                            // Clearing folder after a successful start keeps the finally block
                            // from deleting the installer that is now running. If Process.Start
                            // throws, folder is still set and the folder is removed.
                            folder = null;
                            Application.Exit();
                        }
                    }
                }
                finally
                {
                    progress.FinishProgress();
                    // Only IOException is ignored during cleanup. Any other exception from
                    // Directory.Delete propagates.
                    if (folder != null) { try { Directory.Delete(folder, true); } catch (IOException) { } }
                }
            }
        }
    }
}
