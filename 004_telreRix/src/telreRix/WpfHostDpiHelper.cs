/*
 * Converts WPF device-independent sizes into WinForms client pixels for forms that host WPF
 * content.
 */
using System;
using System.Drawing;

namespace telreRix
{
    internal static class WpfHostDpiHelper
    {
        private const float WpfDpi = 96f;
        private const float MaxHostScale = 1.2f;

        public static Size DipToClientSize(System.Windows.Forms.Control control, int widthDip, int heightDip)
        {
            using (var graphics = control.CreateGraphics())
            {
                // Each axis scales by its DPI divided by 96, clamped to 1.0–1.2. At 144 DPI the
                // 1.5 factor is capped at 1.2, so 1000×600 becomes 1200×720.
                var scale = Math.Min(Math.Max(graphics.DpiX / WpfDpi, 1f), MaxHostScale);
                var verticalScale = Math.Min(Math.Max(graphics.DpiY / WpfDpi, 1f), MaxHostScale);
                return new Size(
                    (int)Math.Round(widthDip * scale),
                    (int)Math.Round(heightDip * verticalScale));
            }
        }
    }
}
