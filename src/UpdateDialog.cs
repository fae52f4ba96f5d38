/*
 * A borderless window that the updater uses in three ways. With a release it is an offer to
 * update. Through BeginDownload, Report and FinishProgress it is a modeless progress window.
 * Through SetMessage, usually built with a null release, it is a message box. Controls are placed
 * at fixed 96-DPI positions and scaled by DPI autoscaling, and SetMessage shrinks the window and
 * moves controls up. OnPaint draws the border, the accent bar and the icon using the same DPI
 * scale factor.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DrariTia
{
    internal sealed class UpdateDialog : Form
    {
        private readonly Label heading;
        private readonly Label description;
        private readonly Label details;
        private readonly Label state;
        private readonly Panel versions;
        private readonly ProgressBar progress;
        private readonly Button primary;
        private readonly Button secondary;
        private readonly Bitmap brandIcon;
        /// <summary>
        /// Set by BeginDownload and cleared by FinishProgress. While it is set, the FormClosing
        /// handler refuses every close request.
        /// </summary>
        private bool working;

        public UpdateDialog(string current, ReleaseInfo release, bool required)
        {
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10);
            ClientSize = new Size(568, 446);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            WindowShape.Attach(this, 20);
            ShowInTaskbar = false;
            BackColor = Color.White;
            Text = "Mise à jour · PelraVo";
            AccessibleName = Text;
            Padding = new Padding(1);
            DoubleBuffered = true;
            brandIcon = BrandIcon.Large();

            var brand = TextLabel("PelraVo", 70, 27, 420, 30, 15, FontStyle.Bold);
            brand.ForeColor = Color.FromArgb(47, 58, 184);

            // The required flag picks the wording of the heading, the description and the
            // secondary button.
            heading = TextLabel(required ? "Une mise à jour est nécessaire" : "Une nouvelle version est prête",
                32, 85, 504, 40, 20, FontStyle.Bold);
            description = TextLabel(required
                ? "Ta version a quatre mises à jour ou plus de retard. Installe la dernière pour continuer."
                : "Profite des dernières améliorations de PelraVo pour Windows.",
                32, 132, 504, 48, 10);
            description.ForeColor = Color.FromArgb(95, 100, 136);

            versions = new Panel { Left = 32, Top = 195, Width = 504, Height = 76, BackColor = Color.FromArgb(241, 243, 255) };
            TextLabel("VERSION INSTALLÉE", 18, 12, 195, 20, 8, FontStyle.Bold, versions).ForeColor = Color.FromArgb(95, 100, 136);
            TextLabel(current, 18, 34, 190, 29, 15, FontStyle.Bold, versions);
            TextLabel("→", 233, 25, 35, 32, 18, FontStyle.Regular, versions).ForeColor = Color.FromArgb(47, 58, 184);
            TextLabel("NOUVELLE VERSION", 292, 12, 200, 20, 8, FontStyle.Bold, versions).ForeColor = Color.FromArgb(95, 100, 136);
            // In message mode the release is null, so the current version appears on both sides.
            // SetMessage hides the panel in that mode anyway.
            TextLabel(release?.versionName ?? current, 292, 34, 190, 29, 15, FontStyle.Bold, versions).ForeColor = Color.FromArgb(47, 58, 184);

            Controls.Add(versions);
            WindowShape.RoundControl(versions, 14);

            details = TextLabel("Votre compte, votre abonnement et vos réunions sont conservés.", 32, 288, 504, 60, 10);
            // Release notes replace the default details text, one note per line. Parse limits them
            // to six notes of at most 220 characters.
            if (release?.releaseNotes?.Length > 0) details.Text = string.Join("\n", release.releaseNotes);
            details.ForeColor = Color.FromArgb(95, 100, 136);
            state = TextLabel("", 32, 352, 504, 22, 9);
            state.ForeColor = Color.FromArgb(47, 58, 184);

            progress = new ProgressBar { Left = 32, Top = 377, Width = 504, Height = 8, Maximum = 100, Visible = false };
            Controls.Add(progress);

            primary = ActionButton("Mettre à jour", 309, 384, 227, Color.FromArgb(47, 58, 184), Color.White);
            // When this dialog is shown modally, clicking a button closes it with that button's
            // result. Updater only proceeds on OK.
            primary.DialogResult = DialogResult.OK;

            secondary = ActionButton(required ? "Fermer PelraVo" : "Plus tard",
                32, 384, 250, Color.FromArgb(246, 247, 252), Color.FromArgb(42, 47, 90));
            secondary.DialogResult = DialogResult.Cancel;

            AcceptButton = primary;
            CancelButton = secondary;

            // Blocking the close keeps the progress window open until FinishProgress clears
            // working.
            FormClosing += (_, e) => { if (working) e.Cancel = true; };
        }

        /// <summary>
        /// Every label gets its own new Font. Dispose collects these fonts and frees them.
        /// </summary>
        private Label TextLabel(string text, int x, int y, int width, int height, float size,
            FontStyle style = FontStyle.Regular, Control parent = null)
        {
            var label = new Label
            {
                Text = text,
                Left = x,
                Top = y,
                Width = width,
                Height = height,
                Font = new Font("Segoe UI", size, style),
                ForeColor = Color.FromArgb(20, 23, 53),
                AutoEllipsis = false
            };
            (parent ?? this).Controls.Add(label);
            return label;
        }

        private Button ActionButton(string text, int x, int y, int width, Color background, Color foreground)
        {
            var button = new RoundedButton
            {
                Text = text,
                Left = x,
                Top = y,
                Width = width,
                Height = 42,
                BackColor = background,
                ForeColor = foreground,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            // Like the labels, each button gets its own bold font, which is freed in Dispose.
            button.FlatAppearance.BorderSize = 0;
            Controls.Add(button);
            return button;
        }

        public void BeginDownload()
        {
            working = true;
            heading.Text = "Mise à jour en cours";
            description.Text = "Le téléchargement est suivi d’une vérification du fichier. PelraVo se rouvrira après l’installation.";
            details.Text = "Votre compte, votre abonnement et vos réunions sont conservés.";
            primary.Visible = false;
            secondary.Visible = false;
            progress.Visible = true;
            // Report(0) resets both the bar and the status text at the start of the download.
            Report(0);
        }

        public void Report(int percent)
        {
            if (IsDisposed) return;
            // The bar value is clamped to 0–100, because ProgressBar rejects values outside its
            // range. The text uses the unclamped percent: Report(37) shows "Téléchargement · 37
            // %", and any value of 100 or more switches to the verification message.
            progress.Value = Math.Max(0, Math.Min(100, percent));
            state.Text = percent >= 100 ? "Vérification et préparation de l’installation…" : "Téléchargement · " + percent + " %";
        }

        public void FinishProgress()
        {
            working = false;
            // working is cleared first so the FormClosing handler lets Close through. Closing a
            // modeless form disposes it, so Download's second call from its finally block does
            // nothing.
            if (!IsDisposed) Close();
        }

        public void SetMessage(string title, string text, bool error, bool required)
        {
            heading.Text = title;
            description.Text = text;
            versions.Visible = false;
            // Compact message layout: the window is reduced to 332 pixels high, the details take
            // the place of the hidden versions panel, and both buttons move up to 268.
            ClientSize = new Size(568, 332);
            details.Top = 196;
            details.Height = 52;
            primary.Top = 268;
            secondary.Top = 268;
            state.Visible = false;
            details.Text = required ? "La mise à jour reste nécessaire pour continuer à utiliser PelraVo." : "PelraVo garde vos informations et vos réunions.";
            state.Text = "";
            primary.Text = error ? "Réessayer" : "Continuer";
            // Retry is the result Updater.Check loops on. The secondary button is shown only for
            // errors, so a plain message has a single Continue button.
            primary.DialogResult = error ? DialogResult.Retry : DialogResult.OK;
            secondary.Text = required ? "Fermer PelraVo" : "Fermer";
            secondary.Visible = error;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The scale factor is relative to the 96-DPI layout. At a factor of 1.5, the 20-pixel
            // corner radius becomes 30.
            var scale = WindowShape.Dpi(this) / 96f;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var border = new Pen(Color.FromArgb(210, 215, 234)))
            using (var outline = WindowShape.Outline(new RectangleF(.5f, .5f, Width - 1, Height - 1), 20 * scale))
                e.Graphics.DrawPath(border, outline);
            using (var accent = new SolidBrush(Color.FromArgb(165, 180, 252)))
            using (var line = WindowShape.Outline(new RectangleF(32 * scale, 12 * scale, 46 * scale, 4 * scale), 2 * scale))
                e.Graphics.FillPath(accent, line);
            BrandIcon.Draw(e.Graphics, brandIcon, new Rectangle((int)(32 * scale), (int)(26 * scale), (int)(28 * scale), (int)(28 * scale)));
        }

        protected override void Dispose(bool disposing)
        {
            // No control frees the font it is given: the form's, labels' and buttons' fonts are
            // freed here once the controls are gone.
            var fonts = disposing ? Controls.Cast<Control>().Concat(versions.Controls.Cast<Control>()).Select(control => control.Font).Append(Font).ToList() : null;
            if (disposing) brandIcon?.Dispose();
            base.Dispose(disposing);
            // The fonts are freed only after base.Dispose has released every control that used
            // them.
            fonts?.ForEach(font => font.Dispose());
        }
    }
}
