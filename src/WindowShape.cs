using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

namespace DrariTia
{
    /// <summary>
    /// Rounded corners for the borderless windows and their panels. A maximized window keeps
    /// square corners: its Region is removed, and restoring rounds it again.
    /// </summary>
    internal static class WindowShape
    {
        /// <summary>
        /// Control.DeviceDpi is missing from Mono's Windows Forms, so it is looked up by name.
        /// </summary>
        private static readonly PropertyInfo DeviceDpi = typeof(Control).GetProperty("DeviceDpi");

        /// <summary>
        /// Read once: WndProc asks for it on every hit test.
        /// </summary>
        private static readonly Lazy<float> ScreenDpi = new(() =>
        {
            using (var screen = Graphics.FromHwnd(IntPtr.Zero)) return screen.DpiX;
        });

        /// <summary>
        /// DeviceDpi where the framework has it, else the screen DPI of a Graphics.
        /// </summary>
        public static float Dpi(Control control)
        {
            return DeviceDpi != null ? (int)DeviceDpi.GetValue(control) : ScreenDpi.Value;
        }

        public static void Attach(Form form, int radius)
        {
            // Windows raises Resize on every state change, so this one handler follows maximize
            // and restore as well.
            EventHandler update = (_, _) => Apply(form, form.WindowState == FormWindowState.Maximized ? 0 : radius);
            form.Resize += update;
            update(form, EventArgs.Empty);
        }

        public static void RoundControl(Control control, int radius)
        {
            control.Resize += (_, _) => Apply(control, radius);
            Apply(control, radius);
        }

        /// <summary>
        /// A radius of 0 removes the Region. The radius is in logical px, scaled by DPI.
        /// </summary>
        private static void Apply(Control control, int radius)
        {
            var previous = control.Region;
            if (radius == 0) control.Region = null;
            else
                using (var outline = Outline(new RectangleF(0, 0, control.Width, control.Height), radius * Dpi(control) / 96f))
                    control.Region = new Region(outline);
            previous?.Dispose();
        }

        public static GraphicsPath Outline(RectangleF bounds, float radius)
        {
            var diameter = Math.Max(1, Math.Min(2 * radius, Math.Min(bounds.Width, bounds.Height)));
            var path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// True when the Region cuts the four corner pixels and keeps the centre.
        /// </summary>
        public static bool HasFourRoundedCorners(Form form)
        {
            var region = form.Region;
            int right = form.Width - 1, bottom = form.Height - 1;
            return region != null && region.IsVisible(form.Width / 2, form.Height / 2)
                && !region.IsVisible(0, 0) && !region.IsVisible(right, 0)
                && !region.IsVisible(0, bottom) && !region.IsVisible(right, bottom);
        }
    }
}
