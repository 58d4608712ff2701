/*
 * Shared palette and factory helpers for the activation window. The input and button factories fix
 * the fonts, sizes and margins, and SetWindowIcon gives a window an embedded icon that lives
 * exactly as long as that window.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace CynoVan.IISMonitor
{
    internal static class ActivationTheme
    {
        internal static readonly Color Navy = Color.FromArgb(9, 28, 44);
        internal static readonly Color NavyButton = Color.FromArgb(20, 49, 67);
        internal static readonly Color NavyHover = Color.FromArgb(34, 74, 99);
        internal static readonly Color Gold = Color.FromArgb(244, 188, 25);
        internal static readonly Color Text = Color.FromArgb(19, 45, 65);
        internal static readonly Color Muted = Color.FromArgb(66, 87, 105);
        internal static readonly Color Edge = Color.FromArgb(157, 175, 191);
        internal static readonly Color Disabled = Color.FromArgb(218, 227, 235);

        internal static TextBox Input()
        {
            // Each call creates a new text box with its own font, ready to fill a layout cell.
            return new TextBox { Dock = DockStyle.Fill, BackColor = Color.White, ForeColor = Text,
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 11.0f),
                Margin = new Padding(0, 3, 0, 5) };
        }

        internal static Button Button(string text, int width)
        {
            // The fixed 42-pixel height and 12-pixel right margin space buttons evenly when they
            // sit in a row.
            return new ActivationBrandButton { Text = text, AccessibleName = text, Width = width,
                    Height = 42, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Margin = new Padding(0, 4, 12, 4) };
        }

        internal static void SetWindowIcon(Form window)
        {
            using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("IISMonitor.App.ico"))
            {
                // A missing icon resource throws rather than leaving the window on the default
                // icon.
                if (icon == null) throw new IOException("Missing embedded IIS Monitor 3 window icon.");
                // Clone before the manifest stream disposes so the window keeps an independent handle.
                using (Icon source = new Icon(icon))
                {
                    Icon copy = (Icon)source.Clone();
                    window.Icon = copy;
                    // The cloned icon is freed together with the window that uses it.
                    window.Disposed += delegate { copy.Dispose(); };
                }
            }
        }
    }
}
