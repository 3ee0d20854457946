using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SessionsPro.Core;
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;
using Forms = System.Windows.Forms;
using Imaging = System.Windows.Media.Imaging;
using Input = System.Windows.Input;
using Interop = System.Windows.Interop;
using Media = System.Windows.Media;
using Task = System.Threading.Tasks.Task;
using Text = System.Text;
using Threading = System.Threading;
using Timers = System.Timers;
using WinFormsButton = System.Windows.Controls.Button;
using WinFormsBrushes = System.Windows.Media.Brushes;
using WinFormsColor = System.Drawing.Color;
using WinFormsContextMenu = System.Windows.Controls.ContextMenu;
using WinFormsStyle = System.Drawing.FontStyle;
using WpfApplication = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfKey = System.Windows.Input.Key;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfPoint = System.Windows.Point;
using WpfUserControl = System.Windows.Controls.UserControl;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfWindow = System.Windows.Window;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;

namespace SessionsPro.App
{
    // Every profile's badge is one letter for its name in that profile's colour. Images are
    // cached by letter, colour and size after the first draw.
    internal static class ProfileIcons
    {
        /// <summary>
        /// Entries are never removed. There is one per letter, colour and size that has been drawn.
        /// </summary>
        private static readonly Dictionary<(string, ProfileColor, int), Media.ImageSource> BadgeImages = new();

        [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint h);
        [DllImport("user32.dll")] private static extern bool DestroyIcon(nint h);
        public static Color ColorOf(ProfileColor c) => ColorTranslator.FromHtml(ProfileColors.Hex(c));

        public static Bitmap Badge(Profile profile, int size)
        {
            // The caller owns the returned Bitmap and must dispose it.
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (var brush = new SolidBrush(ColorOf(profile.Color)))
                g.FillEllipse(brush, 0, 0, size - 1, size - 1);
            // Letter height is half the badge in pixels: 16 px on a 32 px badge.
            using var font = new Font("Segoe UI", size * 0.50f, WinFormsStyle.Bold, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // The text box starts 3 % lower, about 1 px on a 32 px badge.
            g.DrawString(profile.Letter, font, Drawing.Brushes.White, new RectangleF(0, size * 0.03f, size, size), format);
            return bmp;
        }
        
        // Taskbar button and tray row. The shell only takes icon handles.
        public static Icon TrayIcon(Profile profile)
        {
            using var bmp = Badge(profile, 32);
            // GetHicon creates an unmanaged icon that Icon.FromHandle does not take over, so it is
            // destroyed in finally.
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
            // Keyed by letter and colour rather than by profile, so profiles that share both also
            // share one image.
            var key = (profile.Letter, profile.Color, size);
            if (BadgeImages.TryGetValue(key, out var cached)) return cached;
            using var bmp = Badge(profile, size);
            // This GDI handle is deleted in finally whether or not the conversion succeeds.
            var hBitmap = bmp.GetHbitmap();
            try
            {
                var source = Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap, IntPtr.Zero, Int32Rect.Empty, Imaging.BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the cached image read-only and usable from any thread.
                source.Freeze();
                return BadgeImages[key] = source;
            }
            finally { DeleteObject(hBitmap); }
        }
    }
}
