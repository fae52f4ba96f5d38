using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrariTia;
using Xunit;

namespace PelraVo.Tests
{
    /// <summary>The window frame: rounded shape, rounded buttons and the header's sidebar rail.</summary>
    public class ChromeTests
    {
        [Fact]
        public void Attach_RoundsANormalWindowAndSquaresAMaximizedOne()
        {
            Ui.Run(() =>
            {
                // Not shown: Mono with no window manager reads a shown window's state back as Normal.
                using var form = new Form { FormBorderStyle = FormBorderStyle.None, Size = new Size(400, 300) };
                WindowShape.Attach(form, 12);
                Assert.True(WindowShape.HasFourRoundedCorners(form));
                // Windows raises Resize on every state change; Mono leaves it to the window manager.
                var resize = typeof(Form).GetMethod("OnResize", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                form.WindowState = FormWindowState.Maximized;
                resize.Invoke(form, new object[] { EventArgs.Empty });
                Assert.Null(form.Region);
                Assert.False(WindowShape.HasFourRoundedCorners(form));
                form.WindowState = FormWindowState.Normal;
                resize.Invoke(form, new object[] { EventArgs.Empty });
                Assert.True(WindowShape.HasFourRoundedCorners(form));
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void RoundedButton_ShowsTheParentOutsideItsCornersAndFitsItsText()
        {
            Ui.Run(() =>
            {
                using var parent = new Panel { BackColor = Color.FromArgb(241, 243, 255), Size = new Size(300, 100) };
                var button = new RoundedButton { Text = "Mettre à jour", Size = new Size(160, 42), BackColor = Color.FromArgb(47, 58, 184), FlatStyle = FlatStyle.Flat };
                parent.Controls.Add(button);
                using var image = new Bitmap(button.Width, button.Height);
                button.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                Assert.Equal(parent.BackColor.ToArgb(), image.GetPixel(0, 0).ToArgb());
                Assert.Equal(parent.BackColor.ToArgb(), image.GetPixel(button.Width - 1, button.Height - 1).ToArgb());
                Assert.Equal(button.BackColor.ToArgb(), image.GetPixel(6, button.Height / 2).ToArgb());

                button.Padding = new Padding(18, 10, 18, 10);
                button.AutoSize = true;
                var text = TextRenderer.MeasureText(button.Text, button.Font);
                Assert.Equal(new Size(text.Width + 36, text.Height + 20), button.GetPreferredSize(Size.Empty));
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void Header_PaintsTheRailOverTheSidebarWidth()
        {
            Ui.Run(() =>
            {
                using var form = new Form { Size = new Size(900, 200) };
                var status = new ToolStripStatusLabel("La connexion a été interrompue. Utilise Actualiser pour réessayer.");
                var header = new WindowHeader(form, status, () => { }, () => { }) { Dock = DockStyle.Top };
                form.Controls.Add(header);
                header.SetSidebarWidth(-4);
                Assert.Equal(0, header.SidebarWidthPixels);
                header.SetSidebarWidth(264);
                using var image = new Bitmap(header.Width, header.Height);
                header.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                Assert.Equal(WindowHeader.SidebarRail.ToArgb(), image.GetPixel(264 - 3, header.Height - 5).ToArgb());
                Assert.NotEqual(WindowHeader.SidebarRail.ToArgb(), image.GetPixel(264 + 3, header.Height - 5).ToArgb());
                // The caption is white over the rail and keeps its own colour past it, on the light header.
                bool Caption(int x, Func<int, bool> colour) => Enumerable.Range(header.Height / 2 - 6, 12).Any(y => colour(image.GetPixel(x, y).ToArgb()));
                Assert.Contains(Enumerable.Range(60, 200), x => Caption(x, argb => argb == Color.White.ToArgb()));
                Assert.Contains(Enumerable.Range(268, 60), x => Caption(x, argb => argb != header.BackColor.ToArgb()));
                return Task.CompletedTask;
            });
        }
    }
}
