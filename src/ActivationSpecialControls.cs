/*
 * Custom-drawn WinForms controls for the license activation window, coloured from ActivationTheme.
 * ActivationCanvas paints its background from one of two embedded images, chosen by the Expired
 * flag, stretching three horizontal bands of the image to the panel's size. ActivationBrandButton
 * paints its own fill, border, text and focus cue, and tracks hover and pressed state from mouse,
 * keyboard and focus events so that each change repaints. ActivationPurchaseLink is a focusable
 * label drawn as an underlined link that raises Click when Space is released.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace CynoVan.IISMonitor
{
    internal sealed class ActivationCanvas : Panel
    {
        /// <summary>
        /// Both images load while the canvas is constructed; a missing resource throws IOException
        /// and construction fails. The canvas owns both and frees them in Dispose.
        /// </summary>
        private readonly Image welcome = Load("IISMonitor.ActivationWelcome.png");
        private readonly Image expired = Load("IISMonitor.ActivationExpired.png");
        private bool isExpired;

        internal ActivationCanvas(bool trialExpired)
        {
            DoubleBuffered = true; ResizeRedraw = true;
            // Setting the property rather than the field also sets BackColor, so the panel colour
            // matches the chosen image from the start.
            Expired = trialExpired;
            AccessibleName = "AI Creations Now Software Development - IIS Monitor 3 license activation";
        }

        internal bool Expired
        {
            get { return isExpired; }
            // Invalidate repaints the panel with the other image straight away.
            set { isExpired = value; BackColor = BodyColor; Invalidate(); }
        }

        internal Color BodyColor { get { return isExpired ? Color.FromArgb(230, 242, 253) : Color.FromArgb(226, 240, 253); } }

        private static Image Load(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) throw new IOException("Missing embedded brand resource: " + name);
                // The decoded image is copied into a new Bitmap so the result does not depend on
                // the resource stream, which is closed when the using block ends.
                using (Image source = Image.FromStream(stream)) return new Bitmap(source);
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // A zero-size panel has nothing to draw, and skipping it avoids zero-sized target
            // rectangles.
            if (Width <= 0 || Height <= 0) return;
            Image image = isExpired ? expired : welcome;
            // Target heights scale with the panel width against a 948-unit-wide layout. At a width
            // of 474, the header is ceil(153.5) = 154 pixels and the bottom band is round(5.0) = 5
            // pixels, with a minimum of 1.
            int headerHeight = (int)Math.Ceiling(Width * 307d / 948d);
            int lowerHeight = Math.Max(1, (int)Math.Round(Width * 10d / 948d));
            // Source bands are fractions of the image height. For a 584-row image, the header is
            // rows 0 to 307, row 320 is the single stretch row, and the last 10 rows form the
            // bottom band.
            float sourceHeaderHeight = image.Height * 307f / 584f;
            float sourceGridTop = image.Height * 320f / 584f;
            float sourceLowerHeight = image.Height * 10f / 584f;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            e.Graphics.DrawImage(image, new Rectangle(0, 0, Width, headerHeight),
                new RectangleF(0f, 0f, image.Width, sourceHeaderHeight), GraphicsUnit.Pixel);
            // The middle is filled only when room is left between the two bands. The one source
            // row is stretched to fill it, so the panel can grow taller without distorting the
            // header.
            if (Height > headerHeight + lowerHeight)
                e.Graphics.DrawImage(image, new Rectangle(0, headerHeight, Width, Height - headerHeight - lowerHeight),
                    new RectangleF(0f, sourceGridTop, image.Width, 1f), GraphicsUnit.Pixel);
            // The bottom band is always drawn at the panel's foot, so on a short panel it can
            // cover part of the header.
            e.Graphics.DrawImage(image, new Rectangle(0, Height - lowerHeight, Width, lowerHeight),
                new RectangleF(0f, image.Height - sourceLowerHeight, image.Width, sourceLowerHeight), GraphicsUnit.Pixel);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { welcome.Dispose(); expired.Dispose(); }
            base.Dispose(disposing);
        }
    }

    internal sealed class ActivationBrandButton : Button
    {
        private bool hover;
        private bool pressed;
        private bool wrapText;

        internal bool WrapText
        {
            get { return wrapText; }
            set { wrapText = value; Invalidate(); }
        }

        internal ActivationBrandButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            BackColor = ActivationTheme.Navy;
            ForeColor = Color.White;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The whole client area is filled with BackColor here, and OnPaint then draws over it with
        /// the state colour.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (SolidBrush brush = new SolidBrush(BackColor)) e.Graphics.FillRectangle(brush, ClientRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Width < 3 || Height < 3) return;
            // The fill is picked in order of precedence: disabled, then pressed, then hover, then
            // the resting colour.
            Color fill = !Enabled ? ActivationTheme.Disabled : pressed ? ActivationTheme.Navy :
                hover ? ActivationTheme.NavyHover : ActivationTheme.NavyButton;
            // Sizes scale against 96 DPI. At 144 DPI the scale is 1.5, the inset is round(1.5) = 2
            // and the border pen is 3 pixels wide.
            float deviceScale = e.Graphics.DpiX / 96f;
            int inset = Math.Max(1, (int)Math.Round(deviceScale));
            using (SolidBrush brush = new SolidBrush(fill))
                e.Graphics.FillRectangle(brush, ClientRectangle);
            // DrawRectangle covers one pixel beyond its width and height, hence the extra -1. On a
            // 100-pixel-wide button with inset 2, the rectangle is 95 wide.
            using (Pen border = new Pen(Enabled ? ActivationTheme.Gold : ActivationTheme.Edge, 2f * deviceScale))
                e.Graphics.DrawRectangle(border, inset, inset,
                    Math.Max(1, Width - (inset * 2) - 1), Math.Max(1, Height - (inset * 2) - 1));
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                TextFormatFlags.VerticalCenter;
            // WrapText chooses between word wrapping and a single line; in both cases an ellipsis
            // marks text that does not fit.
            flags |= WrapText ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine;
            TextRenderer.DrawText(e.Graphics, Text, Font, Rectangle.Inflate(ClientRectangle, -10, -3),
                Enabled ? Color.White : ActivationTheme.Muted, flags);
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(e.Graphics,
                    Rectangle.Inflate(ClientRectangle, -6, -6), Color.White, fill);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving the button also clears the pressed state, so dragging off it drops the pressed
        /// look.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button sets the pressed look, but every press repaints.
            if (e.Button == MouseButtons.Left) pressed = true;
            Invalidate(); base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        /// <summary>
        /// Losing focus clears a pressed state left by a held Space key.
        /// </summary>
        protected override void OnLostFocus(EventArgs e) { pressed = false; Invalidate(); base.OnLostFocus(e); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space shows the pressed look while it is held; OnKeyUp clears it on the release of
            // any key.
            if (e.KeyCode == Keys.Space) { pressed = true; Invalidate(); }
            base.OnKeyDown(e);
        }
        protected override void OnKeyUp(KeyEventArgs e) { pressed = false; Invalidate(); base.OnKeyUp(e); }
    }

    internal sealed class ActivationPurchaseLink : Label
    {
        private static readonly Color LinkColor = Color.FromArgb(0, 84, 166);

        internal ActivationPurchaseLink()
        {
            // A label takes no focus by default; the link joins the tab order so Space can open it.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            AutoSize = false;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The text is drawn underlined in the link colour whatever font the window assigns.
            using (Font underlined = new Font(Font, Font.Style | FontStyle.Underline))
                TextRenderer.DrawText(e.Graphics, Text, underlined, ClientRectangle, Enabled ? LinkColor : ActivationTheme.Muted,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
        }

        /// <summary>
        /// The repaint on focus changes draws or erases the focus rectangle.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Only Space is handled here, and it raises Click on release.
            if (e.KeyCode == Keys.Space) OnClick(EventArgs.Empty);
            base.OnKeyUp(e);
        }
    }
}
