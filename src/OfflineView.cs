/*
 * A full-size panel that stands in for the page when the site cannot be reached. The left column
 * holds one flat button per entry of Sections; clicking a button passes Home plus that section's
 * key to the navigate callback. The right column shows a heading, a connection status line and a
 * fixed explanation. The constructor builds every control once. Display only changes the two label
 * texts and the button colours, picking the section from the path of the URL it is given.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DrariTia
{
    internal sealed class OfflineView : UserControl
    {
        /// <summary>
        /// Key is used twice: it is the path appended to Home on click, and the segment Display
        /// matches against. The first entry is also Display's fallback, so reordering the array
        /// changes the default heading.
        /// </summary>
        private static readonly (string Key, string Label)[] Sections =
        {
            ("application", "Accueil"),
            ("mes-reunions", "Mes réunions"),
            ("bibliotheque", "Notes et ressources"),
            ("contact", "Aide et service client"),
            ("profil", "Mon profil")
        };

        private readonly Label title;
        private readonly Label status;
        /// <summary>
        /// These fonts belong to this control and are shared by the labels and buttons built below.
        /// Dispose frees them only after base.Dispose has released those controls.
        /// </summary>
        private readonly Font headingFont = new Font("Segoe UI", 22, FontStyle.Bold);
        private readonly Font statusFont = new Font("Segoe UI", 13, FontStyle.Bold);
        private readonly Font contentFont = new Font("Segoe UI", 11);
        /// <summary>
        /// Filled in Sections order by the constructor, so tabs[i] and Sections[i] always describe
        /// the same section. Display depends on that index match.
        /// </summary>
        private readonly Button[] tabs = new Button[Sections.Length];
        private static readonly Color Ink = Color.FromArgb(20, 23, 53);
        private static readonly Color Accent = Color.FromArgb(47, 58, 184);
        private static readonly Color Muted = Color.FromArgb(85, 92, 122);
        private static readonly Color Selected = Color.FromArgb(233, 236, 252);

        public OfflineView(System.Action<string> navigate)
        {
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            BackColor = Color.FromArgb(246, 247, 252);

            // The navigation column has a fixed 235-pixel width, and the content column takes all
            // the remaining width.
            var container = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            container.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235));
            container.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            container.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var nav = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Margin = Padding.Empty,
                Padding = new Padding(12),
                BackColor = Color.White
            };
            for (var i = 0; i < Sections.Length; i++)
            {
                // The tuple is copied into a variable scoped to this iteration, so each click
                // handler keeps its own key. Capturing the loop counter instead would leave every
                // handler reading Sections.Length, which is out of range.
                var section = Sections[i];
                var button = new Button
                {
                    Text = section.Label,
                    Size = new Size(207, 44),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(12, 0, 0, 0),
                    Margin = new Padding(0, 0, 0, 4),
                    FlatStyle = FlatStyle.Flat,
                    Font = contentFont,
                    ForeColor = Ink
                };
                button.FlatAppearance.BorderSize = 0;
                button.FlatAppearance.MouseOverBackColor = Selected;
                button.Click += (_, __) => navigate(UrlPolicy.Home + section.Key);
                nav.Controls.Add(button);
                tabs[i] = button;
            }

            var content = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Margin = Padding.Empty,
                Padding = new Padding(32, 28, 24, 24)
            };
            title = new Label { AutoSize = true, Font = headingFont, ForeColor = Ink, Margin = new Padding(0, 0, 0, 22) };
            status = new Label { AutoSize = true, Font = statusFont, ForeColor = Ink, Margin = new Padding(0, 0, 0, 8) };
            var explanation = new Label
            {
                AutoSize = true,
                Font = contentFont,
                ForeColor = Muted,
                Margin = Padding.Empty,
                Text = "La page se chargera automatiquement dès le retour de la connexion."
            };
            content.Controls.Add(title);
            content.Controls.Add(status);
            content.Controls.Add(explanation);
            container.Controls.Add(nav, 0, 0);
            container.Controls.Add(content, 1, 0);
            Controls.Add(container);
        }

        public void Display(string url, bool disconnected)
        {
            var segment = new System.Uri(url).AbsolutePath.Trim('/');
            // Any room or meeting page is shown under the meetings section, because those paths
            // have no entry of their own.
            if (segment.StartsWith("room/", System.StringComparison.Ordinal) || segment.StartsWith("reunion/", System.StringComparison.Ordinal)) segment = "mes-reunions";
            // FindIndex returns -1 when no key matches, and Max turns that into 0. The site root,
            // whose trimmed path is "", therefore shows the first section.
            var index = System.Math.Max(0, System.Array.FindIndex(Sections, section => section.Key == segment));
            title.Text = Sections[index].Label;
            // The flag only selects between the two status messages: one for having no network at
            // all, and one for a network without the site.
            status.Text = disconnected ? "Pas de connexion Internet" : "Connexion à PelraVo indisponible";
            for (var i = 0; i < tabs.Length; i++)
            {
                // Exactly one button is highlighted, and every other button is reset to white.
                // This lets Display be called repeatedly without any earlier highlight lingering.
                tabs[i].BackColor = i == index ? Selected : Color.White;
                tabs[i].ForeColor = i == index ? Accent : Ink;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The fonts are freed only on explicit disposal, not from a finalizer.
            if (!disposing) return;
            headingFont.Dispose();
            statusFont.Dispose();
            contentFont.Dispose();
        }
    }
}
