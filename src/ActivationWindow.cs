/*
 * Shows a license window where the user types a ten-digit key, starts a trial or exits, and
 * reports the outcome through AccessGranted and DialogResult. The caller supplies the activation
 * and trial delegates. Button clicks go through ActivateAsync or StartTrialAsync into
 * RunOperation, which locks the controls with the busy flag, awaits the delegate, and then either
 * closes the form or shows the returned message. Every label, input and button sits on one canvas
 * inside an auto-scrolling panel, and LayoutContent places them by hand whenever the panel resizes
 * or the status text changes. OnLoad sets the DPI-based layoutScale that Scale applies to every
 * pixel constant.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace CynoVan.IISMonitor
{
    internal sealed class ActivationWindow : Form
    {
        /// <summary>
        /// Required, since the constructor throws if it is null; it receives the trimmed ten-digit
        /// string.
        /// </summary>
        private readonly Func<string, Task<LicenseSnapshot>> activateAction;
        /// <summary>
        /// May be null, in which case the trial button is hidden and the unavailable notice takes
        /// its place.
        /// </summary>
        private readonly Func<Task<LicenseSnapshot>> startTrialAction;
        private readonly Panel viewport;
        private readonly ActivationCanvas surface; private readonly TextBox key; private readonly Button activate, trial, exit;
        private readonly Label keyLabel, unavailable; private readonly ActivationPurchaseLink purchase; private readonly Label benefits, message;
        /// <summary>
        /// busy blocks re-entry and closing during an operation; layingOut stops LayoutContent from
        /// nesting when its own SetBounds calls raise resize events; layoutScale stays 1 until
        /// OnLoad reads the DPI.
        /// </summary>
        private bool busy, layingOut, expired; private float layoutScale;
        /// <summary>
        /// Becomes true only when an operation returns a snapshot whose CanRun is true, just before
        /// the form closes with OK.
        /// </summary>
        internal bool AccessGranted { get; private set; }

        internal ActivationWindow(bool trialExpired, Func<string, Task<LicenseSnapshot>> activate, Func<Task<LicenseSnapshot>> startTrial, string initialMessage = null)
        {
            if (activate == null) throw new ArgumentNullException("activate");
            activateAction = activate; startTrialAction = startTrial; expired = trialExpired; surface = new ActivationCanvas(trialExpired);
            viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            key = ActivationTheme.Input(); this.activate = ActivationTheme.Button("Activate License", 166); trial = ActivationTheme.Button("Start Two-Day Free Trial", 286); exit = ActivationTheme.Button("Exit", 112);
            keyLabel = new Label { Text = "10-digit license key", AutoSize = false }; unavailable = new Label { Text = "Activate your license to continue using IIS Monitor 3.", AutoSize = false };
            purchase = new ActivationPurchaseLink { Text = "Buy a lifetime license - $39.99" }; benefits = new Label { Text = "One-time purchase. Activate this computer with your 10-digit license key.", AutoSize = false }; message = new Label { AutoSize = false }; layoutScale = 1F;
            // Automatic scaling is off; sizes are instead multiplied by layoutScale through Scale.
            SuspendLayout(); Text = "IIS Monitor 3 - Activate License"; Font = new Font("Segoe UI", 10.5F); ForeColor = ActivationTheme.Text; BackColor = ActivationTheme.Navy; AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(760, 480); MinimumSize = new Size(500, 380); StartPosition = FormStartPosition.CenterScreen; MaximizeBox = false; ActivationTheme.SetWindowIcon(this);
            Controls.Add(viewport); viewport.Controls.Add(surface); surface.Controls.AddRange(new Control[] { keyLabel, key, this.activate, trial, exit, unavailable, purchase, benefits, message });
            // Labels take the canvas body colour; UpdateMode repeats this because the body colour
            // follows the expired state.
            foreach (Control c in new Control[] { keyLabel, unavailable, purchase, benefits, message }) { c.Font = Font; c.ForeColor = ActivationTheme.Text; c.BackColor = surface.BodyColor; c.Margin = Padding.Empty; }
            keyLabel.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold); benefits.Font = new Font("Segoe UI", 9.5F); message.Font = new Font("Segoe UI", 9.5F);
            // KeyPress drops any non-control character outside 0-9, while control keys such as
            // Backspace still pass; paste is allowed, so ActivateAsync validates the text again.
            key.Dock = DockStyle.None; key.MaxLength = 10; key.AccessibleName = "10-digit license key"; key.TabIndex = 0; key.Font = new Font("Segoe UI", 12F); key.ShortcutsEnabled = true; key.KeyPress += delegate(object sender, KeyPressEventArgs e) { if (!char.IsControl(e.KeyChar) && (e.KeyChar < '0' || e.KeyChar > '9')) e.Handled = true; };
            this.activate.TabIndex = 1; trial.TabIndex = 2; purchase.TabIndex = 3; exit.TabIndex = 4; this.activate.AccessibleName = "Activate license using the entered 10-digit key"; trial.AccessibleName = "Start two-day free trial"; exit.AccessibleName = "Exit IIS Monitor 3"; purchase.AccessibleName = "Buy a lifetime IIS Monitor 3 license for $39.99";
            benefits.TextAlign = ContentAlignment.MiddleLeft; purchase.TextAlign = ContentAlignment.MiddleLeft; message.TextAlign = ContentAlignment.TopLeft; message.AccessibleName = "License activation status"; unavailable.TextAlign = ContentAlignment.MiddleLeft;
            this.activate.Click += async delegate { await ActivateAsync(); }; trial.Click += async delegate { await StartTrialAsync(); }; exit.Click += delegate { Close(); };
            purchase.Click += delegate { try { LicensingService.OpenPurchasePage(); } catch (Exception ex) { ShowMessage("Windows could not open the purchase page. " + ex.Message + "\r\nhttps://purchase.example/iis-monitor-3", true); } };
            // No button closes the form by its own DialogResult; only RunOperation sets OK, and
            // Exit calls Close.
            AcceptButton = this.activate; CancelButton = exit; this.activate.DialogResult = trial.DialogResult = exit.DialogResult = DialogResult.None;
            // The close is cancelled while an operation runs, including through the title bar, so
            // the awaited result still has a form to update.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; ShowMessage("Please wait for the current license operation to finish.", false); } };
            // Both events rerun layout, and the layingOut guard keeps the resulting SetBounds
            // calls from starting nested passes.
            viewport.SizeChanged += delegate { LayoutContent(); }; message.TextChanged += delegate { LayoutContent(); };
            UpdateMode(); ShowMessage(initialMessage != null ? initialMessage : "An internet connection is required only when activating a license key.", false);
            ResumeLayout(true); LayoutContent();
        }

        protected override void OnLoad(EventArgs e)
        {
            // The scale never drops below 1, so 144 DPI gives 1.5 and anything under 96 DPI stays
            // 1.
            using (Graphics g = CreateGraphics()) layoutScale = Math.Max(1F, g.DpiX / 96F);
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // chrome is the frame and title bar size, removed so the whole window fits the working
            // area.
            Size chrome = Size - ClientSize;
            MinimumSize = new Size(Math.Min(Scale(500), work.Width), Math.Min(Scale(380), work.Height));
            // Example: at scale 1.5 the wanted client is 1140x720; on a 1366x728 work area with
            // 16x39 chrome, the height becomes min(720, 689) = 689.
            ClientSize = checked(new Size(Math.Min(Scale(760), Math.Max(1, work.Width - chrome.Width)), Math.Min(Scale(480), Math.Max(1, work.Height - chrome.Height))));
            base.OnLoad(e); LayoutContent();
        }
        /// <summary>
        /// Recentres on the working area once the size is final, pinning to the top-left corner if
        /// the window is larger, then focuses the key box.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); Rectangle work = Screen.FromControl(this).WorkingArea; Location = checked(new Point(work.Left + Math.Max(0, (work.Width - Width) / 2), work.Top + Math.Max(0, (work.Height - Height) / 2))); key.Focus(); }

        private void UpdateMode()
        {
            // The trial button and unavailable notice share one position, so exactly one of them
            // is visible.
            bool canTrial = !expired && startTrialAction != null; trial.Visible = canTrial; unavailable.Visible = !canTrial; surface.Expired = expired;
            foreach (Control c in new Control[] { keyLabel, unavailable, purchase, benefits, message }) c.BackColor = surface.BodyColor;
            LayoutContent();
        }
        private async Task ActivateAsync()
        {
            // Length and digits are checked again because pasted text skips the KeyPress filter;
            // busy drops clicks during an operation.
            if (busy) return; string code = key.Text.Trim(); bool ten = code.Length == 10; foreach (char value in code) if (value < '0' || value > '9') ten = false;
            if (!ten) { ShowMessage("Enter exactly 10 digits from your license key.", true); key.Focus(); return; }
            // The lambda captures the validated code so RunOperation handles activation and trial
            // the same way.
            await RunOperation(() => activateAction(code), "Activating your license - please wait...");
        }
        private async Task StartTrialAsync()
        {
            // These guards mirror UpdateMode, so a late click cannot start a trial once the button
            // should be hidden.
            if (busy || expired || startTrialAction == null) return;
            await RunOperation(startTrialAction, "Starting your two-day free trial - please wait...");
        }
        private async Task RunOperation(Func<Task<LicenseSnapshot>> action, string progress)
        {
            // busy is set before any await so a second click arriving meanwhile returns at once.
            busy = true; SetBusy(true); ShowMessage(progress, false);
            try
            {
                LicenseSnapshot result = await action(); if (result == null) throw new InvalidOperationException("The license operation returned no result. Please try again.");
                // busy is cleared before Close, otherwise the FormClosing handler would cancel
                // this close.
                if (result.CanRun) { AccessGranted = true; key.Clear(); busy = false; DialogResult = DialogResult.OK; Close(); return; }
                // A TrialExpired result switches the form to expired mode, hiding the trial
                // button.
                if (result.Status == LicenseStatus.TrialExpired) { expired = true; UpdateMode(); }
                ShowMessage(string.IsNullOrWhiteSpace(result.Message) ? "The license operation did not finish. Please try again." : result.Message, true);
            }
            catch (Exception ex) { ShowMessage(ex.Message, true); }
            finally { busy = false; if (!IsDisposed) SetBusy(false); }
        }
        /// <summary>
        /// A single flag disables every input, including the purchase link, and toggles the wait
        /// cursor.
        /// </summary>
        private void SetBusy(bool value) { key.Enabled = activate.Enabled = trial.Enabled = exit.Enabled = purchase.Enabled = !value; UseWaitCursor = value; }
        private void ShowMessage(string text, bool error) { message.ForeColor = error ? Color.FromArgb(154, 29, 34) : ActivationTheme.Muted; message.Text = text ?? string.Empty; LayoutContent(); }
        /// <summary>
        /// Rounds to the nearest pixel and never returns less than 1; for example 166 at scale 1.5
        /// gives 249.
        /// </summary>
        private int Scale(int value) { return Math.Max(1, checked((int)Math.Round(value * layoutScale))); }
        /// <summary>
        /// Measures word-wrapped text at the given width with unlimited height, adds Scale(3), and
        /// never returns less than the scaled minimum; NoPrefix keeps ampersands literal.
        /// </summary>
        private int TextHeight(Control control, int width, int minimum) { return Math.Max(Scale(minimum), checked(TextRenderer.MeasureText(control.Text, control.Font, new Size(Math.Max(1,width), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + Scale(3))); }
        private void LayoutContent()
        {
            // Skips when already laying out, before the canvas exists, or while the panel has no
            // width yet.
            if (layingOut || surface == null || viewport.ClientSize.Width <= 0) return; layingOut = true;
            try
            {
                int width = viewport.ClientSize.Width;
                // The first pass uses the full width; if content is taller than the panel, the
                // second pass repeats with the vertical scrollbar width removed, since AutoScroll
                // will show one.
                for (int pass = 0; pass < 2; pass = checked(pass + 1))
                {
                    // inner is the column width, capped at Scale(680) with at least Scale(24)
                    // margin per side, and left centres it; width 760 at scale 1 gives inner 680
                    // and left 40.
                    int inner = Math.Max(1, Math.Min(Scale(680), checked(width - Scale(48)))); int left = checked(width - inner) / 2;
                    // Content starts below a band whose height is proportional to width; width 948
                    // at scale 1 gives 307 + 4 = 311.
                    int y = checked((int)Math.Ceiling(width * 307D / 948D) + Scale(4));
                    int h = TextHeight(keyLabel, inner, 21); keyLabel.SetBounds(left, y, inner, h); y = checked(y + h + Scale(3));
                    int button = Scale(166); int gap = Scale(12); int inputHeight = Math.Max(Scale(36), checked(key.PreferredHeight + Scale(6)));
                    // From Scale(410) upward the key box and Activate button share one row;
                    // narrower, the button drops below the box at full width.
                    if (inner >= Scale(410)) { checked { key.SetBounds(left, y + Scale(3), inner - button - gap, key.PreferredHeight); } activate.SetBounds(checked(left + inner - button), y, button, inputHeight); y = checked(y + inputHeight); }
                    else { key.SetBounds(left, checked(y + Scale(3)), inner, key.PreferredHeight); y = checked(y + inputHeight + Scale(5)); activate.SetBounds(left, y, inner, inputHeight); y = checked(y + inputHeight); }
                    y = checked(y + Scale(10));
                    int exitWidth = Scale(112); int trialWidth = Math.Min(Scale(286), checked(inner - exitWidth - gap)); int messageWidth = Math.Max(1, checked(inner - exitWidth - gap));
                    // When the unavailable notice replaces the trial button it may wrap, so the
                    // row grows to fit it; otherwise it stays at Scale(36).
                    int actionHeight = Math.Max(Scale(36), expired || startTrialAction == null ? TextHeight(unavailable, messageWidth, 36) : Scale(36));
                    trial.SetBounds(left, y, Math.Max(1,trialWidth), actionHeight); unavailable.SetBounds(left, y, messageWidth, actionHeight); exit.SetBounds(checked(left + inner - exitWidth), y, exitWidth, actionHeight); y = checked(y + actionHeight + Scale(9));
                    h = TextHeight(purchase, inner, 24); purchase.SetBounds(left, y, inner, h); y = checked(y + h);
                    h = TextHeight(benefits, inner, 20); benefits.SetBounds(left, y, inner, h); y = checked(y + h + Scale(9));
                    h = TextHeight(message, inner, 36); message.SetBounds(left, y, inner, h); y = checked(y + h + Scale(18));
                    if (pass == 0 && y > viewport.ClientSize.Height) { width = Math.Max(1, checked(viewport.ClientSize.Width - SystemInformation.VerticalScrollBarWidth)); continue; }
                    // AutoScrollPosition.Y is zero or negative, so placing the canvas there keeps
                    // the current scroll offset; AutoScrollMinSize set to the content height
                    // drives the scrollbar.
                    Point scroll = viewport.AutoScrollPosition; surface.SetBounds(0, scroll.Y, width, Math.Max(y, viewport.ClientSize.Height)); viewport.AutoScrollMinSize = new Size(0, y); break;
                }
                surface.Invalidate();
            }
            finally { layingOut = false; }
        }
    }
}
