/*
 * Custom Windows Forms controls for a themed dashboard, each painting itself with double
 * buffering. The banner view scales a held image to fit its client area, and the gradient header
 * fills its background with a horizontal gradient and a bottom rule. The action button draws its
 * own chrome from hover, pressed and enabled state. The KPI card stacks three docked labels and
 * only writes values that actually changed. The grid subclass turns on double buffering.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace CynoVan.IISMonitor
{
    internal static class BrandArtworkLayout
    {
        /// <summary>
        /// Scales the source to fit inside the available size while keeping its aspect ratio, never
        /// enlarging it, and centres the result; the returned rectangle is relative to the
        /// available area. For example, available 1024x200 and source 2048x288 give scales 0.5 and
        /// about 0.694, so 0.5 is used: 1024x144 at (0, 28). Each side is kept at least 1 pixel so
        /// a very small fit still draws.
        /// </summary>
        internal static Rectangle Fit(Size available, Rectangle source)
        {
            // Any empty or negative dimension gives Rectangle.Empty, which callers treat as
            // nothing to draw.
            if (available.Width <= 0 || available.Height <= 0 || source.Width <= 0 || source.Height <= 0)
                return Rectangle.Empty;
            double scale = Math.Min(1.0, Math.Min((double)available.Width / source.Width, (double)available.Height / source.Height));
            int width = Math.Max(1, checked((int)Math.Round(source.Width * scale)));
            int height = Math.Max(1, checked((int)Math.Round(source.Height * scale)));
            return new Rectangle((available.Width - width) / 2, (available.Height - height) / 2, width, height);
        }
    }

    internal sealed class BrandBannerView : Control
    {
        /// <summary>
        /// Owned by this control and disposed with it, so callers must not dispose or reuse the
        /// image they pass in.
        /// </summary>
        private readonly Image artwork;
        private static readonly Rectangle ArtworkBounds = new Rectangle(0, 201, 2048, 288);

        internal BrandBannerView(Image image)
        {
            artwork = image;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (artwork == null) return;
            // Only an image of exactly 2048x702 is cropped to ArtworkBounds; any other size is
            // drawn whole.
            Rectangle source = artwork.Width == 2048 && artwork.Height == 702
                ? ArtworkBounds : new Rectangle(0, 0, artwork.Width, artwork.Height);
            Rectangle destination = BrandArtworkLayout.Fit(ClientSize, source);
            if (destination.IsEmpty) return;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using (ImageAttributes attributes = new ImageAttributes())
            {
                // Mirrored wrapping makes bicubic sampling at the crop edges read pixels reflected
                // from inside the image rather than a transparent border, which avoids faint
                // fringes along the edges.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                e.Graphics.DrawImage(artwork, destination, source.X, source.Y, source.Width, source.Height,
                    GraphicsUnit.Pixel, attributes);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && artwork != null) artwork.Dispose();
            base.Dispose(disposing);
        }
    }

    internal sealed class GradientHeader : Panel
    {
        internal GradientHeader()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            PaintSurface(e.Graphics, ClientRectangle);
        }

        /// <summary>
        /// Static so the same surface can be painted onto any Graphics and bounds, not just this
        /// panel. The brush angle of 0 runs from Theme.Navy2 on the left to Theme.Navy on the
        /// right.
        /// </summary>
        internal static void PaintSurface(Graphics graphics, Rectangle bounds)
        {
            if (graphics == null || !UiPaintSafety.HasDrawableArea(bounds)) return;
            using (LinearGradientBrush brush = new LinearGradientBrush(bounds, Theme.Navy2, Theme.Navy, 0f))
                graphics.FillRectangle(brush, bounds);
            // The 1-pixel bottom rule is skipped when the area is only one pixel tall or wide.
            if (bounds.Width > 1 && bounds.Height > 1)
            {
                using (Pen pen = new Pen(Theme.Border, 1f))
                    graphics.DrawLine(pen, bounds.Left, checked(bounds.Bottom - 1), bounds.Right, checked(bounds.Bottom - 1));
            }
        }
    }

    internal sealed class ActionButton : Button
    {
        private readonly Color accent;
        private readonly Color baseColor;
        /// <summary>
        /// Hover and press flags drive the colours chosen in OnPaint, and each change invalidates
        /// so the button repaints.
        /// </summary>
        private bool hovered;
        private bool pressed;

        internal ActionButton(string caption, Color accentColor, Color fillColor, int buttonWidth)
        {
            Text = caption;
            accent = accentColor;
            baseColor = fillColor;
            Width = buttonWidth;
            Dock = DockStyle.Left;
            Height = 48;
            Margin = new Padding(10, 0, 0, 0);
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI Semibold", 9f);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hovered = false;
            // Pressed is cleared on leave as well, so dragging off with the button held does not
            // leave it drawn pressed.
            pressed = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button marks the press, but any button still triggers a repaint.
            if (e.Button == MouseButtons.Left) pressed = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Owning the paint pipeline avoids intermittent hover/focus frames in
            // which computed theme chrome, rather than white text, is WM_PAINTed last.
            if (ClientSize.Width < 4 || ClientSize.Height < 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel narrower and shorter than the control, because a 1-pixel pen draws a
            // rectangle one pixel past its width and height.
            Rectangle cell = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            Color top;
            Color bottom;
            Color edge;
            Color text;
            // Disabled blends toward the panel and navy theme colours. Pressed darkens both stops.
            // Normal lightens the top and darkens the bottom, and hover raises the lightening from
            // 13% to 24% and cuts the darkening from 27% to 16%.
            if (!Enabled)
            {
                top = Blend(baseColor, Theme.Panel2, 0.38f);
                bottom = Blend(baseColor, Theme.Navy, 0.48f);
                edge = Blend(accent, Theme.Muted, 0.24f);
                text = Color.FromArgb(238, 244, 250);
            }
            else if (pressed)
            {
                top = Blend(baseColor, Color.Black, 0.30f);
                bottom = Blend(baseColor, Color.Black, 0.46f);
                edge = Color.White;
                text = Color.White;
            }
            else
            {
                top = Blend(baseColor, Color.White, hovered ? 0.24f : 0.13f);
                bottom = Blend(baseColor, Color.Black, hovered ? 0.16f : 0.27f);
                edge = hovered ? Color.White : accent;
                text = Color.White;
            }
            using (LinearGradientBrush fill = new LinearGradientBrush(cell, top, bottom, 90f))
                e.Graphics.FillRectangle(fill, cell);
            using (Pen border = new Pen(edge, 1f)) e.Graphics.DrawRectangle(border, cell);
            // A thin top highlight, fainter when disabled, plus 2-pixel dark lines on the bottom
            // and right edges give a raised bevel.
            using (Pen light = new Pen(Color.FromArgb(Enabled ? 120 : 55, Color.White), 1f))
                e.Graphics.DrawLine(light, 2, 2, checked(Width - 3), 2);
            using (Pen shade = new Pen(Color.FromArgb(180, Color.Black), 2f))
            {
                checked { e.Graphics.DrawLine(shade, 2, Height - 2, Width - 2, Height - 2); }
                checked { e.Graphics.DrawLine(shade, Width - 2, 2, Width - 2, Height - 2); }
            }
            Rectangle textBounds = cell;
            // Shifting the text down and right by one pixel while pressed makes the face look
            // pushed in.
            if (pressed) textBounds.Offset(1, 1);
            TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if (Focused && ShowFocusCues)
            {
                Rectangle focus = Rectangle.Inflate(cell, -5, -5);
                ControlPaint.DrawFocusRectangle(e.Graphics, focus, text, Color.Transparent);
            }
        }

        /// <summary>
        /// Interpolates each RGB channel linearly; the result is always opaque because source alpha
        /// is not carried over. For example, (0,100,200) blended 0.24 toward white gives
        /// (61,137,213). Clamping the amount to 0..1 keeps every channel within 0..255, so the
        /// checked casts cannot overflow.
        /// </summary>
        private static Color Blend(Color source, Color target, float amount)
        {
            amount = Math.Max(0f, Math.Min(1f, amount));
            return Color.FromArgb(checked((int)(source.R + (target.R - source.R) * amount)),
                checked((int)(source.G + (target.G - source.G) * amount)),
                checked((int)(source.B + (target.B - source.B) * amount)));
        }
    }

    internal sealed class KpiCard : Panel
    {
        private readonly Label title;
        private readonly Label value;
        private readonly Label note;
        private Color accent;
        /// <summary>
        /// Holds the detail without the last-session prefix, so SetLiveState can add or remove the
        /// prefix without stacking it.
        /// </summary>
        private string detailText = "Waiting for data";

        internal KpiCard(string heading, Color accentColor)
        {
            accent = accentColor;
            BackColor = Theme.Panel;
            Margin = new Padding(7);
            Padding = new Padding(16, 10, 14, 9);
            MinimumSize = new Size(190, 104);

            title = new Label();
            title.Text = heading.ToUpperInvariant();
            title.ForeColor = Theme.Muted;
            title.Font = new Font("Segoe UI Semibold", 8.5f);
            title.Dock = DockStyle.Top;
            title.Height = 21;

            value = new Label();
            value.Text = "—";
            value.ForeColor = Theme.Silver;
            value.Font = new Font("Segoe UI Semibold", 20f);
            value.Dock = DockStyle.Top;
            value.Height = 38;

            note = new Label();
            note.Text = "Waiting for data";
            note.ForeColor = Theme.Muted;
            note.Font = new Font("Segoe UI", 8.5f);
            note.Dock = DockStyle.Fill;
            note.AutoEllipsis = true;
            note.TextAlign = ContentAlignment.MiddleLeft;

            // Docking lays out the last added control first, so adding in reverse puts the title
            // at the top, the value below it, and the note in the remaining space.
            Controls.Add(note);
            Controls.Add(value);
            Controls.Add(title);
        }

        /// <summary>
        /// Any null or whitespace detail is stored as empty. Writing the note from the unprefixed
        /// detailText drops any last-session prefix, so SetLiveState must be called again
        /// afterwards if the card is not live.
        /// </summary>
        internal void SetValue(string display, string detail, Color? overrideColor = null)
        {
            // Update only real visible changes to avoid repainting the same pixels.
            string safeDetail = string.IsNullOrWhiteSpace(detail) ? string.Empty : detail;
            Color desiredValueColor = overrideColor ?? Theme.Silver;
            if (!string.Equals(value.Text, display, StringComparison.Ordinal)) value.Text = display;
            if (!string.Equals(detailText, safeDetail, StringComparison.Ordinal)) detailText = safeDetail;
            if (!string.Equals(note.Text, detailText, StringComparison.Ordinal)) note.Text = detailText;
            if (value.ForeColor.ToArgb() != desiredValueColor.ToArgb()) value.ForeColor = desiredValueColor;
        }

        /// <summary>
        /// Changes only the large value and its colour and leaves the note and its prefix as they
        /// are.
        /// </summary>
        internal void SetPrimaryValue(string display, Color? overrideColor = null)
        {
            Color desiredValueColor = overrideColor ?? Theme.Silver;
            if (!string.Equals(value.Text, display, StringComparison.Ordinal)) value.Text = display;
            if (value.ForeColor.ToArgb() != desiredValueColor.ToArgb()) value.ForeColor = desiredValueColor;
        }

        internal void SetLiveState(bool isLive)
        {
            // When not live and there is a detail, the note shows it prefixed with "LAST SESSION •
            // "; an empty detail stays empty with no prefix.
            string shown = isLive || string.IsNullOrWhiteSpace(detailText) ? detailText : "LAST SESSION • " + detailText;
            if (!string.Equals(note.Text, shown, StringComparison.Ordinal)) note.Text = shown;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ClientSize.Width < 2 || ClientSize.Height < 2) return;
            using (Pen border = new Pen(Theme.Border, 1f))
            using (Pen marker = new Pen(accent, 4f))
            {
                // Draws a 1-pixel theme border, then a 4-pixel accent bar down the left edge over
                // it.
                e.Graphics.DrawRectangle(border, 0, 0, checked(Width - 1), checked(Height - 1));
                e.Graphics.DrawLine(marker, 1, 1, 1, checked(Height - 2));
            }
        }
    }

    internal sealed class BufferedDataGridView : DataGridView
    {
        internal BufferedDataGridView()
        {
            // Set from a subclass because DoubleBuffered is protected on DataGridView;
            // UpdateStyles applies the new style bits to the existing window.
            DoubleBuffered = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
        }
    }
}
