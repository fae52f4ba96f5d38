using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace DrariTia
{
    internal static class AppData
    {
        public static string Folder()
        {
            string local = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            // Always returned even when migration fails, so callers get a usable path on IO or
            // access errors.
            string folder = Path.Combine(local, "PelraVo");
            string legacy = Path.Combine(local, "DrariTia");
            try
            {
                Directory.CreateDirectory(folder);
                foreach (string name in new[] { "Profile", "SmokeProfile" })
                {
                    string oldPath = Path.Combine(legacy, name);
                    string newPath = Path.Combine(folder, name);
                    // A profile already present in the new folder wins; the legacy copy is never
                    // merged or overwritten.
                    if (Directory.Exists(oldPath) && !Directory.Exists(newPath))
                    {
                        Directory.Move(oldPath, newPath);
                    }
                }
                if (Directory.Exists(legacy))
                {
                    // Recursive delete also drops any legacy profile that was skipped because the
                    // new folder already had one, so legacy data is not kept alongside.
                    Directory.Delete(legacy, true);
                }
            }
            catch (IOException)
            {
                // Keep the previous app data intact; opening the new folder
                // is more important than discovering duplicate legacy data.
            }
            catch (UnauthorizedAccessException)
            {
                // Keep the previous app data intact; opening the new folder
                // is more important than discovering duplicate legacy data.
            }
            return folder;
        }
    }

    internal static class BrandIcon
    {
        static Stream Resource(string name)
        {
            return typeof(BrandIcon).Assembly.GetManifestResourceStream(name);
        }

        public static Icon Window()
        {
            // Without the embedded icon, the executable's associated icon is used instead.
            using (Stream source = Resource("PelraVo.app.ico"))
                return source != null
                    ? new Icon(source)
                    : Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }

        public static Bitmap Large()
        {
            // A Bitmap needs its stream for as long as it lives, so a copy is returned before the
            // stream is disposed; a null stream falls through to the executable's icon.
            using (Stream source = Resource("PelraVo.brand-256.png"))
                if (source != null) using (var image = new Bitmap(source)) return new Bitmap(image);
            using (Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
                return icon.ToBitmap();
        }

        public static void Draw(Graphics graphics, Image image, Rectangle bounds)
        {
            // A null image draws nothing and leaves the graphics state untouched.
            if (image == null) return;
            // Save and Restore put back the caller's interpolation, offset and smoothing settings,
            // so only this draw is affected.
            GraphicsState state = graphics.Save();
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.DrawImage(image, bounds);
            graphics.Restore(state);
        }
    }
}
