/*
 * This partial form builds shared UI pieces and drives licensing and the monitoring lifecycle. The
 * pieces are the safety text tab, KPI cards, charts, and grids with sortable headers and status
 * labels. Start Monitoring runs a license check, then a background worker that installs the engine
 * and reads IIS site profiles, then a site picker, a logging compatibility check, optional
 * confirmations, and a second worker that starts the engine. Stop & Finalize confirms, runs the
 * engine's stop-and-remove on a worker, and scans its text result for warning markers. Flags such
 * as operationRunning, licenseExpired, closeRequested and closeCleanupRunning decide whether each
 * entry point proceeds.
 */
namespace CynoVan.IISMonitor;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns a panel with a read-only rich text body and a top row holding the activation and
    /// purchase buttons. It also assigns the safetyText field, so other members can reach the text
    /// box after the tab is built.
    /// </summary>
    private Control BuildSafetyTab()
    {
        Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Navy };
        safetyText = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Panel,
            ForeColor = Theme.Silver,
            Font = new Font("Segoe UI", 10.5f),
            Padding = new Padding(18),
            Text =
"READ-ONLY SAFETY CONTRACT" + "\n" + "\n" +
"• Normal monitoring never changes IIS sites, pools, bindings, logging fields, website files, services, firewall rules, ports, or Windows settings." + "\n" +
"• The background worker has no automatic schedule or trigger. The application prepares it while open, and it runs only after Start Monitoring is pressed." + "\n" +
"• Stop & Finalize or closing this application removes the exact worker task and its private engine files automatically while preserving every result session." + "\n" +
"• The program tails existing W3C logs without changing, moving, rotating, capping, or deleting them." + "\n" +
"• Manage Monitor Logs can delete only this program's own Desktop result sessions and ZIP packages after confirmation. It can never target Windows IIS source logs, website content, or the active run." + "\n" +
"• A SHA-256 fingerprint verifies whether IIS configuration changed during the run. The monitor never restores or overwrites IIS configuration." + "\n" +
"• Monitor-owned data has a 1,000 MB hard ceiling. Existing result sessions are never deleted automatically." + "\n" +
"• No concurrency stress test or synthetic production traffic generator exists in this application." + "\n" + "\n" +
"LIVE AND HISTORICAL VIEWS" + "\n" + "\n" +
"Sites & Content and Requests & Errors are cumulative from the moment Start Monitoring is pressed. New completed IIS requests are added on a coordinated three-second collection and display cycle. Full Logs can render any retained session CSV, TXT, or JSON report inside this GUI." + "\n" + "\n" +
"HOW TO READ THE NUMBERS" + "\n" + "\n" +
"Open connections are reusable TCP/TLS connections, not customer or visitor counts. The displayed peak is sampled concurrency; the IIS lifetime high-water is retained separately in Full Logs. Logged client IP fallback may be a Cloudflare proxy; forwarded headers alone do not establish a verified identity. Requests/second measures individual web operations. Top Downloads contains successful GET 200/206 content responses sent by the server. GET 304 is a browser cache validation, not a download or upload. Uploads contains PUT/PATCH data received by the server; POST submissions and WebDAV metadata/actions remain separate. HTTP 4xx usually means bad URLs, bots, probes, or intentionally rejected submissions; HTTP 5xx indicates server-side failures. Physical NIC Mbps covers all applications and includes LAN traffic. It is not a WAN-only reading. LAN & External shows independent TCP/UDP endpoint accounting. W3C completion accounting is useful for attribution by site and file, but not for instantaneous wire speed. A large transfer appears in the content totals after IIS finishes and logs that request; W3C cannot show byte-by-byte progress inside one unfinished request." + "\n" + "\n" +
"CLOUDFLARE" + "\n" + "\n" +
"This application monitors the origin. Requests served entirely from Cloudflare cache do not reach IIS and cannot appear in these files. Unique human visitors cannot be calculated accurately unless the original visitor fields are already present in IIS logging. Missing fields remain unavailable; the monitor does not enable them."
        };
        FlowLayoutPanel activateRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(8) };
        Button activateButton = new Button { Text = "Activate License", AutoSize = true };
        Button buy = new Button { Text = "Buy Lifetime License - $39.99", AutoSize = true };
        activateButton.Click += delegate { ShowLicenseActivation(); };
        buy.Click += delegate
        {
            // A failure to open the purchase page is shown as an information box, so the exception
            // does not escape the click handler.
            try { LicensingService.OpenPurchasePage(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Purchase Link", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        };
        activateRow.Controls.Add(activateButton);
        activateRow.Controls.Add(buy);
        // The Fill text box is added before the Top button row. WinForms docks in reverse z-order,
        // so the row claims the top strip first and the text fills what remains. Swapping these
        // two lines would let the text box cover the row.
        panel.Controls.Add(safetyText);
        panel.Controls.Add(activateRow);
        return panel;
    }

    /// <summary>
    /// Places a new card so that it fills the given table cell. The card is returned so the caller
    /// can keep a reference and update its value later.
    /// </summary>
    private KpiCard AddCard(TableLayoutPanel table, string title, Color accent, int column, int row)
    {
        KpiCard card = new KpiCard(title, accent) { Dock = DockStyle.Fill };
        table.Controls.Add(card, column, row);
        return card;
    }

    /// <summary>
    /// The return type is Button, so callers handle the themed ActionButton like any other button.
    /// </summary>
    private Button CreateButton(string text, Color foreColor, Color backColor, int width)
    {
        return new ActionButton(text, foreColor, backColor, width);
    }

    /// <summary>
    /// Builds a chart with one area named "Main" whose primary and secondary Y axes both start at
    /// zero, while the X axis shows hours and minutes. One FastLine series with DateTime X values
    /// is added per entry in seriesNames.
    /// </summary>
    private Chart CreateChart(string title, string[] seriesNames, Color[] colors)
    {
        Chart chart = new Chart { Dock = DockStyle.Fill, BackColor = Theme.Panel, Margin = new Padding(7) };
        ChartArea area = new ChartArea("Main");
        area.BackColor = Theme.Panel;
        area.AxisX.LabelStyle.ForeColor = Theme.Muted;
        area.AxisY.LabelStyle.ForeColor = Theme.Muted;
        area.AxisY2.LabelStyle.ForeColor = Theme.Muted;
        area.AxisX.LineColor = Theme.Border;
        area.AxisY.LineColor = Theme.Border;
        area.AxisY2.LineColor = Theme.Border;
        area.AxisX.MajorGrid.LineColor = Color.FromArgb(25, 73, 116);
        area.AxisY.MajorGrid.LineColor = Color.FromArgb(25, 73, 116);
        // Only the primary Y axis draws grid lines. Values plotted on the secondary axis therefore
        // add no second set of lines.
        area.AxisY2.MajorGrid.Enabled = false;
        area.AxisY.IsStartedFromZero = true;
        area.AxisY2.IsStartedFromZero = true;
        area.AxisX.LabelStyle.Format = "HH:mm";
        // VariableCount lets the chart choose the X label interval from the available axis width
        // rather than a fixed step.
        area.AxisX.IntervalAutoMode = IntervalAutoMode.VariableCount;
        chart.ChartAreas.Add(area);
        Title chartTitle = new Title(title, Docking.Top, new Font("Segoe UI Semibold", 9f), Theme.Muted);
        chart.Titles.Add(chartTitle);
        Legend legend = new Legend();
        legend.Docking = Docking.Bottom;
        legend.BackColor = Theme.Panel;
        legend.ForeColor = Theme.Muted;
        legend.Font = new Font("Segoe UI", 8f);
        chart.Legends.Add(legend);
        // colors is indexed with the same i as seriesNames, so it must have at least as many
        // entries. For example, two names with one color throws on the second series.
        for (int i = 0; i < seriesNames.Length; i++)
        {
            Series s = new Series(seriesNames[i]);
            s.ChartType = SeriesChartType.FastLine;
            s.BorderWidth = 2;
            s.Color = colors[i];
            s.XValueType = ChartValueType.DateTime;
            s.YValueType = ChartValueType.Double;
            chart.Series.Add(s);
        }
        return chart;
    }

    /// <summary>
    /// Builds the common themed grid. Users cannot add, delete or resize rows, or edit cells.
    /// </summary>
    private DataGridView CreateGrid()
    {
        DataGridView grid = new BufferedDataGridView();
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.RowHeadersVisible = false;
        grid.BackgroundColor = Theme.Panel;
        grid.BorderStyle = BorderStyle.None;
        grid.GridColor = Theme.Border;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Navy2;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Ice;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 8.5f);
        grid.ColumnHeadersHeight = 34;
        grid.DefaultCellStyle.BackColor = Theme.Panel;
        grid.DefaultCellStyle.ForeColor = Theme.Silver;
        grid.DefaultCellStyle.SelectionBackColor = Theme.Panel2;
        grid.DefaultCellStyle.SelectionForeColor = Color.White;
        grid.DefaultCellStyle.Font = new Font("Segoe UI", 8.5f);
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(9, 34, 69);
        grid.RowTemplate.Height = 28;
        // With column auto-sizing off and both scroll bars on, columns keep their assigned widths
        // and wide tables scroll horizontally instead of squeezing.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.ScrollBars = ScrollBars.Both;
        grid.ShowCellToolTips = true;
        return grid;
    }

    /// <summary>
    /// A fresh sort state is stored under this grid instance before the handlers are attached, so
    /// the header-click and formatting handlers can look up the state for the grid that raised the
    /// event. The indexer assignment replaces any existing entry rather than throwing.
    /// </summary>
    private DataGridView CreateMetricGrid()
    {
        DataGridView grid = CreateGrid();
        gridSortStates[grid] = new GridSortState();
        grid.CellFormatting += Grid_CellFormatting;
        grid.ColumnHeaderMouseClick += Grid_ColumnHeaderMouseClick;
        return grid;
    }

    /// <summary>
    /// Wraps a grid under a title bar and records that bar's right-hand status label in
    /// gridStatusLabels, keyed by the grid. Other code can then change the status text, which
    /// starts as the waiting message.
    /// </summary>
    private Control WrapGrid(string title, DataGridView grid)
    {
        Panel wrapper = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel, Margin = new Padding(6) };
        Panel top = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Theme.Navy2 };
        Label label = new Label { Text = title, Dock = DockStyle.Fill, Padding = new Padding(12, 10, 0, 0), ForeColor = Theme.Ice, BackColor = Theme.Navy2, Font = new Font("Segoe UI Semibold", 9f) };
        Label status = new Label
        {
            Text = "WAITING FOR COMPLETED IIS REQUESTS",
            Dock = DockStyle.Right,
            Width = 465,
            Padding = new Padding(0, 11, 12, 0),
            TextAlign = ContentAlignment.TopRight,
            AutoEllipsis = true,
            ForeColor = Theme.Muted,
            BackColor = Theme.Navy2,
            Font = new Font("Segoe UI Semibold", 8f)
        };
        gridStatusLabels[grid] = status;
        top.Controls.Add(label);
        top.Controls.Add(status);
        // The grid (Fill) is added before the title bar (Top) for the same reverse docking order.
        // The bar therefore stays above the grid.
        wrapper.Controls.Add(grid);
        wrapper.Controls.Add(top);
        return wrapper;
    }

    /// <summary>
    /// Does nothing once the license has expired or close cleanup has begun. Access is re-checked
    /// first: a copy that cannot run goes straight to expiry handling, and a registered copy only
    /// gets a notice. Other states open the modal activation window.
    /// </summary>
    private void ShowLicenseActivation()
    {
        if (licenseExpired || closeCleanupRunning) return;
        LicenseSnapshot state = LicensingService.CheckAccess();
        if (!state.CanRun) { CloseForLicenseExpiry(); return; }
        if (state.Status == LicenseStatus.Registered)
        {
            MessageBox.Show(this, "This computer has a Registered Licensed copy of IIS Monitor 3.", "IIS Monitor 3", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using (ActivationWindow activation = new ActivationWindow(false, LicensingService.ActivateAsync, null, "Enter your 10-digit key to activate this computer."))
            activation.ShowDialog(this);
        // After the activation window closes, a set allowClose means the form should close.
        // Otherwise the session license is re-read so the title reflects any new activation.
        if (allowClose && !this.IsDisposed && !this.Disposing)
        {
            // BeginInvoke posts Close to run after this handler returns. The disposal test is
            // repeated inside because the form may be gone by the time the posted call runs.
            this.BeginInvoke((MethodInvoker)delegate { if (!this.IsDisposed && !this.Disposing) Close(); });
        }
        else
        {
            CheckSessionLicense();
        }
    }

    /// <summary>
    /// licensePolling works as a re-entrancy guard, and the finally block clears it even when
    /// CheckAccess throws, so later polls are not blocked. Every successful poll rewrites the
    /// window title with the license suffix.
    /// </summary>
    private void CheckSessionLicense()
    {
        if (licensePolling || licenseExpired || closeCleanupRunning || this.IsDisposed || this.Disposing) return;
        licensePolling = true;
        try
        {
            LicenseSnapshot state = LicensingService.CheckAccess();
            Text = "IIS Monitor 3 - 3.0.20 - " + state.TitleSuffix;
            if (!state.CanRun) CloseForLicenseExpiry();
        }
        finally { licensePolling = false; }
    }

    /// <summary>
    /// Sets licenseExpired first, so repeated calls return at once. It then stops the license,
    /// refresh and live counter timers, disables the tabs and toolbar controls, and closes owned
    /// windows. When an operation is running, BeginCloseCleanup is not called here and only
    /// closeRequested is set.
    /// </summary>
    internal void CloseForLicenseExpiry()
    {
        if (licenseExpired) return;
        licenseExpired = true;
        licenseTimer.Stop();
        refreshTimer.Stop();
        liveCounterTimer.Stop();
        mainTabs.Enabled = false;
        startButton.Enabled = stopButton.Enabled = packageButton.Enabled = manageLogsButton.Enabled = durationCombo.Enabled = false;
        // OwnedForms returns an array, so closing child forms inside the loop does not change the
        // sequence being enumerated.
        foreach (Form child in OwnedForms) child.Close();
        closeRequested = true;
        if (!operationRunning) BeginCloseCleanup();
    }

    /// <summary>
    /// Marks the form busy and runs EnsureInstalled on the worker. The completion delegate returns
    /// the state to READY and refreshes the dashboard, and the third argument is the failure text
    /// passed to RunWorker.
    /// </summary>
    private void InitializeEngine()
    {
        if (licenseExpired || closeRequested || closeCleanupRunning || this.IsDisposed || this.Disposing) return;
        SetOperationState(true, "VERIFYING ENGINE");
        RunWorker(delegate { return engine.EnsureInstalled(); }, delegate(string result) { SetOperationState(false, "READY"); RefreshDashboard(); }, "The monitoring engine could not be prepared");
    }

    private void StartMonitoring()
    {
        if (operationRunning || licenseExpired) return;
        LicenseSnapshot state = LicensingService.CheckAccess();
        if (!state.CanRun) { CloseForLicenseExpiry(); return; }
        // The duration is read on the UI thread at click time. The later engine start uses this
        // value even if the combo changes while dialogs are open.
        int hours = ParseDurationHours();
        SetOperationState(true, "DISCOVERING IIS SITE NAMES");
        // The first worker installs the engine if needed and returns the IIS site profile JSON.
        // The completion delegate below parses that JSON.
        RunWorker(delegate
        {
            engine.EnsureInstalled();
            return engine.GetIISSiteProfilesJson();
        }, delegate(string profileJson)
        {
            List<IisSiteLoggingProfile> profiles = IisLoggingCompatibility.ParseProfiles(profileJson);
            // Builds the picker's names by dropping null profiles, trimming names, removing
            // empties, and de-duplicating and sorting without regard to case. For example, "
            // Default ", "default", "" and a null profile yield just "Default".
            List<string> sites = profiles.Where(delegate(IisSiteLoggingProfile value) { return value != null; })
                .Select(delegate(IisSiteLoggingProfile value) { return (value.SiteName ?? String.Empty).Trim(); })
                .Where(delegate(string value) { return value.Length > 0; })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(delegate(string value) { return value; }, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // When no site names remain, the state is set to ATTENTION and the run ends without
            // starting the engine.
            if (sites.Count == 0)
            {
                SetOperationState(false, "ATTENTION");
                MessageBox.Show("No IIS Site Names were discovered read-only. Confirm IIS Management Tools are installed and at least one IIS site exists.", "No IIS Sites Found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            List<string> selected = ShowSiteSelectionDialog(sites);
            // Null means the picker was cancelled. licenseExpired is checked again because expiry
            // handling could have run while the modal picker was open.
            if (selected == null || licenseExpired) { SetOperationState(false, "READY"); return; }
            HashSet<string> selectedNames = new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
            // Only profiles whose site name is in the selection, compared without regard to case,
            // go into the compatibility evaluation. Unselected sites therefore cannot block or
            // limit the run.
            IisLoggingCompatibilityResult compatibility = IisLoggingCompatibility.Evaluate(profiles.Where(delegate(IisSiteLoggingProfile value) { return value != null && selectedNames.Contains(value.SiteName ?? String.Empty); }));
            // A blocking result leaves the state at ATTENTION and returns before the second
            // worker, so the engine is never started.
            if (compatibility.BlocksStart)
            {
                SetOperationState(false, "ATTENTION");
                MessageBox.Show(
                    "Monitoring was not started because one or more selected sites cannot provide trustworthy completed-request data in read-only mode." + Environment.NewLine + Environment.NewLine +
                    compatibility.Report + Environment.NewLine + Environment.NewLine +
                    "IIS Monitor did not change any IIS setting. In IIS Manager, select each affected site, open Logging, enable logging, choose W3C, choose Log file or Both, select the named fields, and apply the change. Then press Start Monitoring again.",
                    "IIS Logging Compatibility Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Missing optional fields only warn. Choosing Yes continues, and any other answer
            // returns the state to READY.
            if (compatibility.HasLimitedReports)
            {
                DialogResult limited = MessageBox.Show(
                    "Monitoring can run safely, but some selected-site reports will be limited because optional W3C fields are not currently logged." + Environment.NewLine + Environment.NewLine +
                    compatibility.Report + Environment.NewLine + Environment.NewLine +
                    "IIS Monitor will remain read-only and will not enable these fields. Continue with the available data?",
                    "Limited IIS Logging Detail", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (limited != DialogResult.Yes) { SetOperationState(false, "READY"); return; }
            }
            // The memory notice appears only when MemorySafetyNoticeEnabled is set. It is given
            // the chosen hours and the number of selected sites, and declining resets the state to
            // READY.
            if (MemorySafetyNoticeEnabled && !ConfirmMemorySafety(hours, selected.Count)) { SetOperationState(false, "READY"); return; }
            // This is a final expiry check after all the dialogs. If the license expired
            // meanwhile, cleanup begins instead of starting the engine.
            if (licenseExpired) { SetOperationState(false, "TRIAL EXPIRED"); BeginCloseCleanup(); return; }
            SetOperationState(true, "STARTING SELECTED IIS SITES");
            // The second worker passes the parsed hours and the selected names to the engine. Only
            // its success path sets RUNNING.
            RunWorker(delegate { return engine.Start(hours, selected); }, delegate(string result) { SetOperationState(false, "RUNNING"); RefreshDashboard(); }, "Monitoring could not start");
        }, "IIS Site Names could not be discovered");
    }

    /// <summary>
    /// Returns null when the dialog is cancelled or closed. Otherwise it returns the checked names
    /// in list order, which is the sorted order of the input. Every site starts checked.
    /// </summary>
    private List<string> ShowSiteSelectionDialog(IList<string> sites)
    {
        using (Form dialog = new Form())
        {
            dialog.Text = "Select IIS Sites to Monitor";
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MinimizeBox = false;
            dialog.MaximizeBox = false;
            dialog.ShowInTaskbar = false;
            dialog.ClientSize = new Size(620, 545);
            dialog.BackColor = Theme.Navy;
            dialog.ForeColor = Theme.Silver;
            dialog.Font = this.Font;
            // A failure to copy the owner's icon is ignored, so it cannot prevent the dialog from
            // opening.
            try { dialog.Icon = this.Icon; } catch { }

            Label title = new Label
            {
                Dock = DockStyle.Top,
                Height = 76,
                Padding = new Padding(20, 15, 20, 8),
                BackColor = Theme.Navy2,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 16f),
                Text = "Choose the IIS Site Names for this run"
            };
            Label help = new Label
            {
                Dock = DockStyle.Top,
                Height = 72,
                Padding = new Padding(20, 12, 20, 8),
                ForeColor = Theme.Muted,
                Text = "All sites are checked by default. Uncheck privateWebDav or any other site you do not want included. Before starting, a read-only compatibility check verifies that each selected site can supply trustworthy W3C file data."
            };
            CheckedListBox list = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(20),
                CheckOnClick = true,
                BackColor = Theme.Panel,
                ForeColor = Theme.Silver,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI Semibold", 10.5f),
                IntegralHeight = false
            };
            foreach (string site in sites) list.Items.Add(site, true);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                Padding = new Padding(18, 12, 18, 10),
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = Theme.Navy2
            };
            Button ok = CreateDialogButton("START SELECTED SITES", Theme.Green, Color.FromArgb(10, 105, 70), 190);
            Button cancel = CreateDialogButton("CANCEL", Theme.Silver, Color.FromArgb(55, 70, 92), 105);
            Button clear = CreateDialogButton("CLEAR ALL", Theme.Amber, Color.FromArgb(92, 61, 14), 110);
            Button all = CreateDialogButton("SELECT ALL", Theme.Ice, Color.FromArgb(20, 76, 127), 115);
            ok.DialogResult = DialogResult.OK;
            cancel.DialogResult = DialogResult.Cancel;
            all.Click += delegate { for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true); };
            clear.Click += delegate { for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, false); };
            // This handler runs before the OK DialogResult closes the form. Resetting DialogResult
            // to None cancels that close, so the dialog stays open when nothing is checked.
            ok.Click += delegate
            {
                if (list.CheckedItems.Count == 0)
                {
                    MessageBox.Show(dialog, "Select at least one IIS Site Name, or choose Cancel.", "No Sites Selected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    dialog.DialogResult = DialogResult.None;
                }
            };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(clear);
            buttons.Controls.Add(all);
            Panel listHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 4, 20, 10) };
            listHost.Controls.Add(list);
            // Add order sets the docking. The buttons are added last and dock first at the bottom,
            // then the title and the help text stack at the top, and the list host fills the rest.
            dialog.Controls.Add(listHost);
            dialog.Controls.Add(help);
            dialog.Controls.Add(title);
            dialog.Controls.Add(buttons);
            dialog.AcceptButton = ok;
            dialog.CancelButton = cancel;
            if (dialog.ShowDialog(this) != DialogResult.OK) return null;
            // Items are strings, so the invariant conversion returns the names unchanged as a
            // plain list.
            return list.CheckedItems.Cast<object>().Select(delegate(object item) { return Convert.ToString(item, CultureInfo.InvariantCulture); }).ToList();
        }
    }

    /// <summary>
    /// Each button's flat border takes its foreground color, so every dialog button is outlined in
    /// its text color.
    /// </summary>
    private static Button CreateDialogButton(string text, Color fore, Color back, int width)
    {
        return new Button
        {
            Text = text,
            Width = width,
            Height = 43,
            Margin = new Padding(7, 0, 0, 0),
            FlatStyle = FlatStyle.Flat,
            FlatAppearance = { BorderColor = fore, BorderSize = 1 },
            BackColor = back,
            ForeColor = fore,
            Font = new Font("Segoe UI Semibold", 9f)
        };
    }

    /// <summary>
    /// Ignored while another operation is running, and nothing changes unless the user confirms.
    /// The worker stops the engine and removes it. Its string result must be non-null, because the
    /// completion delegate searches it.
    /// </summary>
    private void StopMonitoring()
    {
        if (operationRunning) return;
        DialogResult confirm = MessageBox.Show("Stop monitoring now and finalize the current result files?", "Stop & Finalize", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes) return;
        SetOperationState(true, "FINALIZING");
        RunWorker(delegate { return engine.StopAndRemove(); }, delegate(string result)
        {
            // The flag is cleared before the dashboard refresh below, so that refresh does not
            // treat the last metrics as coming from an active run.
            lastMetricsClaimedActive = false;
            // Any of WARNING, INCOMPLETE or FORCED, in any case, marks the stop as needing
            // attention. For example, "Stopped; forced exit" matches FORCED and gives the
            // attention status plus the full result in a warning box, while "Stopped" alone gives
            // ENGINE REMOVED.
            bool warning = result.IndexOf("WARNING", StringComparison.OrdinalIgnoreCase) >= 0 || result.IndexOf("INCOMPLETE", StringComparison.OrdinalIgnoreCase) >= 0 || result.IndexOf("FORCED", StringComparison.OrdinalIgnoreCase) >= 0;
            SetOperationState(false, warning ? "STOPPED • FINALIZATION ATTENTION" : "STOPPED • ENGINE REMOVED");
            RefreshDashboard();
            // The warning box is shown after the state and dashboard have been updated, so the
            // stopped state is visible behind it.
            if (warning)
            {
                MessageBox.Show("The monitor and temporary engine were stopped, but clean finalization could not be verified. The exact session contains an incomplete-finalization marker; its existing data was preserved." + "\n" + "\n" + result, "Finalization Needs Attention", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }, "Monitoring could not be finalized and removed cleanly");
    }
}
