/*
 * Draws a profile's round badge, its colour with its letter in white, once as a GDI+ bitmap and
 * then converts it for the shell as an icon handle or for WPF as an image.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows;
using SessionsPro.Core;
using Drawing = System.Drawing;
using Imaging = System.Windows.Media.Imaging;
using Interop = System.Windows.Interop;
using Media = System.Windows.Media;

namespace SessionsPro.App
{
    // Every profile's badge is one letter for its name in that profile's colour. Images are
    // cached by letter, colour and size after the first draw.
    internal static class ProfileIcons
    {
        /// <summary>
        /// Profiles sharing a letter, colour and size share one image. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<(string, ProfileColor, int), Media.ImageSource> BadgeImages = new();

        [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint h);
        [DllImport("user32.dll")] private static extern bool DestroyIcon(nint h);
        public static Color ColorOf(ProfileColor c) => ColorTranslator.FromHtml(ProfileColors.Hex(c));

        public static Bitmap Badge(Profile profile, int size)
        {
            // The caller owns the returned bitmap and must dispose it.
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (var brush = new SolidBrush(ColorOf(profile.Color)))
                g.FillEllipse(brush, 0, 0, size - 1, size - 1);
            using var font = new Font("Segoe UI", size * 0.50f, Drawing.FontStyle.Bold, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // The text box is shifted down by 3% of the size to sit the letter a little lower than
            // plain centring would.
            g.DrawString(profile.Letter, font, Drawing.Brushes.White, new RectangleF(0, size * 0.03f, size, size), format);
            return bmp;
        }
        
        // Taskbar button and tray row. The shell only takes icon handles.
        public static Icon TrayIcon(Profile profile)
        {
            using var bmp = Badge(profile, 32);
            // GetHicon makes a new icon handle that must be freed with DestroyIcon, which the
            // finally does even if cloning throws.
            var hIcon = bmp.GetHicon();
            try
            {
                using var icon = Icon.FromHandle(hIcon);
                return (Icon)icon.Clone();   // decouple our copy from the handle
            }
            finally { DestroyIcon(hIcon); }
        }
        
        public static Media.ImageSource BadgeImage(Profile profile, int size)
        {
            var key = (profile.Letter, profile.Color, size);
            if (BadgeImages.TryGetValue(key, out var cached)) return cached;
            using var bmp = Badge(profile, size);
            // GetHbitmap makes a GDI bitmap that must be freed with DeleteObject, done in the
            // finally.
            var hBitmap = bmp.GetHbitmap();
            try
            {
                var source = Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap, IntPtr.Zero, Int32Rect.Empty, Imaging.BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the cached image read-only, so it can be shared by every element
                // that shows it.
                source.Freeze();
                return BadgeImages[key] = source;
            }
            finally { DeleteObject(hBitmap); }
        }
    }
}
