// Stand-in for the Edge WebView2 control (Microsoft.Web.WebView2.WinForms), which can't run here:
// it shows the current document plainly (title, address, links) and a click on a link acts like
// a click in a page.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly FlowLayoutPanel page = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(24)
        };
        private static readonly Font TitleFont = new("Segoe UI", 18, FontStyle.Bold);
        private double zoomFactor = 1;

        public WebView2()
        {
            Controls.Add(page);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);

        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public double ZoomFactor
        {
            get => zoomFactor;
            set
            {
                if (value == zoomFactor) return;
                zoomFactor = value;
                ZoomFactorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> ZoomFactorChanged;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void Show(Document document)
        {
            page.SuspendLayout();
            while (page.Controls.Count > 0) page.Controls[0].Dispose();
            page.Controls.Add(new Label { Text = document.Title, AutoSize = true, Font = TitleFont });
            page.Controls.Add(new Label { Text = document.Address, AutoSize = true, ForeColor = Color.Gray, Margin = new Padding(3, 3, 3, 16) });
            foreach (var link in document.Links)
            {
                var label = new LinkLabel { Text = link.Text.Length > 0 ? link.Text : link.Href, AutoSize = true, Margin = new Padding(3, 4, 3, 4) };
                label.LinkClicked += (_, _) =>
                {
                    if (link.Download) CoreWebView2.StartDownload(link.Href);
                    else if (link.NewWindow) CoreWebView2.RequestNewWindow(link.Href, true);
                    else CoreWebView2.Navigate(link.Href);
                };
                page.Controls.Add(label);
            }
            page.ResumeLayout();
        }
    }
}
