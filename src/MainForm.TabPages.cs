/*
 * Builds the monitor's tab pages in Windows Forms (overview dashboard, network attribution,
 * traffic, requests and full logs) and stores the labels, grids, charts and combo boxes it creates
 * in form fields that the rest of the partial class reads. Each Build method returns one root
 * control for a caller to place and must run before anything writes to the fields it creates.
 * ApplyNetworkMetrics is the one data path here: it reads the NetworkAttribution entry of a
 * metrics dictionary and pushes status text, colour and rows into the network tab's label and
 * grid. Because of that, BuildNetworkTab has to run before it. Vertical layout depends on docking,
 * where the control added last is docked first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CynoVan.IISMonitor
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Builds the dashboard as a scrolling panel of top-docked strips. Given the add order at
        /// the end, they stack from the top as metric cards, origin summary, health banner,
        /// configuration notice, charts and the interpretation note. With every strip visible the
        /// heights total 242 + 46 + 58 + 50 + 330 + 72 = 798 px, and AutoScroll adds a scrollbar
        /// when the window is shorter than that.
        /// </summary>
        private Control BuildOverview()
        {
            Panel layout = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Navy };

            TableLayoutPanel metrics = new TableLayoutPanel();
            metrics.Dock = DockStyle.Top;
            metrics.Height = 242;
            metrics.ColumnCount = 5;
            metrics.RowCount = 2;
            // Five 20% columns and two 50% rows give ten equal cells. Each AddCard call below
            // fills one cell at (column, row), so the two rows of five calls cover the grid
            // exactly.
            for (int column = 0; column < 5; column++) metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            connectionsCard = AddCard(metrics, "Open connections", Theme.Blue, 0, 0);
            rpsCard = AddCard(metrics, "Requests / second", Theme.Ice, 1, 0);
            queueCard = AddCard(metrics, "Request queue", Theme.Green, 2, 0);
            rejectedCard = AddCard(metrics, "Rejected requests", Theme.Green, 3, 0);
            errorsCard = AddCard(metrics, "HTTP 5xx", Theme.Green, 4, 0);
            outboundCard = AddCard(metrics, "Physical outbound", Theme.Blue, 0, 1);
            cpuCard = AddCard(metrics, "System CPU", Theme.Ice, 1, 1);
            memoryCard = AddCard(metrics, "Available memory", Theme.Ice, 2, 1);
            workerCard = AddCard(metrics, "IIS + monitor RAM", Theme.Blue, 3, 1);
            storageCard = AddCard(metrics, "Monitor storage", Theme.Blue, 4, 1);

            healthLabel = new Label();
            healthLabel.Dock = DockStyle.Top;
            healthLabel.Height = 58;
            healthLabel.Text = "READY — Press Start Monitoring to begin a read-only observation session.";
            healthLabel.TextAlign = ContentAlignment.MiddleLeft;
            healthLabel.Padding = new System.Windows.Forms.Padding(18, 0, 18, 0);
            healthLabel.Font = new Font("Segoe UI Semibold", 11F);
            healthLabel.BackColor = Color.FromArgb(11, 62, 54);
            healthLabel.ForeColor = Theme.Green;
            healthLabel.Margin = new System.Windows.Forms.Padding(7);

            // The notice starts hidden. A hidden docked control takes no space, so the charts sit
            // directly under the health banner until the label is made visible.
            configurationNoticeLabel = new Label();
            configurationNoticeLabel.Dock = DockStyle.Top;
            configurationNoticeLabel.Height = 50;
            configurationNoticeLabel.Text = "ATTENTION — An external IIS configuration change was detected. The monitor remained read-only. Open Full Logs → IIS configuration integrity for exact Site Name and file changes.";
            configurationNoticeLabel.TextAlign = ContentAlignment.MiddleLeft;
            configurationNoticeLabel.Padding = new System.Windows.Forms.Padding(18, 0, 18, 0);
            configurationNoticeLabel.Font = new Font("Segoe UI Semibold", 10F);
            configurationNoticeLabel.BackColor = Color.FromArgb(64, 46, 15);
            configurationNoticeLabel.ForeColor = Theme.Amber;
            configurationNoticeLabel.Visible = false;

            originSummaryLabel = new Label();
            originSummaryLabel.Dock = DockStyle.Top;
            originSummaryLabel.Height = 46;
            originSummaryLabel.Text = "COMPLETED ORIGIN TRAFFIC  •  Waiting for IIS W3C activity";
            originSummaryLabel.TextAlign = ContentAlignment.MiddleLeft;
            originSummaryLabel.Padding = new System.Windows.Forms.Padding(18, 0, 18, 0);
            originSummaryLabel.Font = new Font("Segoe UI Semibold", 9.5F);
            originSummaryLabel.BackColor = Theme.Panel;
            originSummaryLabel.ForeColor = Theme.Ice;

            TableLayoutPanel charts = new TableLayoutPanel();
            charts.Dock = DockStyle.Top;
            charts.Height = 330;
            charts.ColumnCount = 3;
            charts.RowCount = 1;
            // The three percentages add up to 100, so the charts share the full row width with the
            // first column one percent wider.
            charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F)); // network
            charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F)); // load
            charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F)); // resources

            networkChart = CreateChart("PHYSICAL NETWORK — LAST 15 MINUTES", new[] { "Outbound Mbps", "Inbound Mbps" }, new[] { Theme.Blue, Theme.Ice });
            loadChart = CreateChart("IIS REQUEST LOAD — LAST 15 MINUTES", new[] { "Requests/sec", "Open connections" }, new[] { Theme.Green, Theme.Blue });
            resourceChart = CreateChart("SERVER RESOURCES — LAST 15 MINUTES", new[] { "CPU %", "Disk latency ms" }, new[] { Theme.Amber, Theme.Ice });

            // Putting the second series on the secondary Y axis gives it its own scale. Open
            // connections and disk latency can then sit beside requests per second and CPU percent
            // without being flattened against the primary axis.
            loadChart.Series[1].YAxisType = System.Windows.Forms.DataVisualization.Charting.AxisType.Secondary;
            resourceChart.Series[1].YAxisType = System.Windows.Forms.DataVisualization.Charting.AxisType.Secondary;
            charts.Controls.Add(networkChart, 0, 0);
            charts.Controls.Add(loadChart, 1, 0);
            charts.Controls.Add(resourceChart, 2, 0);

            // Add the helper before the fixed-height charts. WinForms docks controls from the
            // bottom upward in insertion order, so the chart row keeps its intended 330 px height.
            Label interpretationHelper = new Label { Dock = DockStyle.Top, Height = 72 };
            interpretationHelper.Padding = new System.Windows.Forms.Padding(18, 14, 18, 10);
            interpretationHelper.BackColor = Theme.Panel;
            interpretationHelper.ForeColor = Theme.Muted;
            interpretationHelper.Font = new Font("Segoe UI", 9.5F);
            interpretationHelper.Text = "OPEN CONNECTIONS ARE NOT PEOPLE AND ARE NOT EXECUTING REQUESTS. A browser, Cloudflare, or WebDAV client may keep several idle connections open. Requests are individual files or web operations—not visitor counts. Cloudflare cache hits never reach IIS and therefore do not appear here.";

            // The metrics panel is added last, so it docks first and ends up at the very top, and
            // the interpretation helper, added first, docks last at the bottom of the stack.
            layout.Controls.Add(interpretationHelper);
            layout.Controls.Add(charts);
            layout.Controls.Add(configurationNoticeLabel);
            layout.Controls.Add(healthLabel);
            layout.Controls.Add(originSummaryLabel);
            layout.Controls.Add(metrics);
            return layout;
        }

        /// <summary>
        /// Builds the network attribution tab, which has a status banner at the top, an explanatory
        /// boundary note at the bottom and the session-totals grid between them.
        /// networkTrafficStatus and networkTrafficGrid are created here, and ApplyNetworkMetrics
        /// writes to both of them.
        /// </summary>
        private Control BuildNetworkTab()
        {
            Panel page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Navy };
            networkTrafficStatus = new Label
            {
                Dock = DockStyle.Top,
                Height = 125,
                Padding = new System.Windows.Forms.Padding(15),
                ForeColor = Theme.Ice,
                BackColor = Theme.Panel,
                Text = "NETWORK ATTRIBUTION — Waiting for a new monitoring session.",
                AutoEllipsis = true
            };
            // Docked to the bottom. The wrapped grid is added before both labels, so it is laid
            // out after the top banner and this note and is left with the space between them.
            Label localBoundary = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 155,
                Padding = new System.Windows.Forms.Padding(15),
                ForeColor = Theme.Muted,
                Text = "LAN: an endpoint in the connected subnet of the selected server IP (including IPv6). External: a public endpoint outside that subnet, including Cloudflare proxy connections. Private/routed/VPN ambiguity, local/multicast and other server IP addresses stay separate.\n\nTCP/UDP endpoint bytes are not physical NIC wire bytes or an ISP meter. Headers, offload, retransmits, other protocols and capture loss can differ. Live rates reflect buffered event delivery. No packet contents are saved.\n\nThis server only: Moonlight can contribute LAN UDP traffic. Cameras using the router directly and R2 edge downloads do not pass through this server. IIS completed-request totals remain under Sites & Content. Byte totals use familiar B/KB/MB/GB/TB display labels."
            };
            networkTrafficGrid = CreateMetricGrid();
            page.Controls.Add(WrapGrid("SERVER TCP / UDP — SESSION TOTALS", networkTrafficGrid));
            // Sets a muted waiting status so the grid has a caption before the first
            // ApplyNetworkMetrics call.
            SetGridStatus(networkTrafficGrid, "WAITING FOR NETWORK EVENTS", Theme.Muted);
            page.Controls.Add(networkTrafficStatus);
            page.Controls.Add(localBoundary);
            return page;
        }

        /// <summary>
        /// Refreshes the network tab from one metrics snapshot, where isRunning tells a live
        /// session apart from a finished one. A missing NetworkAttribution key and a value of any
        /// other type both end up as null through the "as" cast, and both take the not-recorded
        /// branch.
        /// </summary>
        private void ApplyNetworkMetrics(Dictionary<string, object> metrics, bool isRunning)
        {
            object networkValue;
            Dictionary<string, object> network = metrics.TryGetValue("NetworkAttribution", out networkValue)
                ? networkValue as Dictionary<string, object>
                : null;
            // The grid schema is rebuilt on each call. It has seven columns, and the Kind values
            // tell the grid whether a cell is text, a byte count or a decimal rate.
            GridColumnSpec[] columns = new[]
            {
                Column("Scope", GridValueKind.Text, 220, true), Column("Sent", GridValueKind.Bytes, 130), Column("Received", GridValueKind.Bytes, 130),
                Column("Out Mbps", GridValueKind.Decimal, 95), Column("In Mbps", GridValueKind.Decimal, 95), Column("UDP sent", GridValueKind.Bytes, 130), Column("UDP received", GridValueKind.Bytes, 130)
            };
            // In this branch the grid is filled with an empty row set, which clears rows from any
            // earlier session. The banner and the grid status both turn amber.
            if (network == null)
            {
                FillGridFromValues(networkTrafficGrid, columns, Enumerable.Empty<object[]>(), "Sent", ListSortDirection.Descending);
                string unavailable = "NETWORK ATTRIBUTION — Not recorded in this session. Earlier NIC totals cannot be split retrospectively.";
                // Text and ForeColor are assigned only when they differ from what is shown.
                // Repeated refreshes that carry the same state therefore leave the label
                // untouched. ForeColor is compared through ToArgb, so two colours with the same
                // channels count as equal.
                if (!String.Equals(networkTrafficStatus.Text, unavailable, StringComparison.Ordinal)) networkTrafficStatus.Text = unavailable;
                if (networkTrafficStatus.ForeColor.ToArgb() != Theme.Amber.ToArgb()) networkTrafficStatus.ForeColor = Theme.Amber;
                SetGridStatus(networkTrafficGrid, "NETWORK DATA NOT RECORDED", Theme.Amber);
                return;
            }
            // Both flags default to false when they are missing. Without them the quality colour
            // falls to amber and the grid status reports that capture is unavailable.
            bool available = GetBoolean(network, "Available", false);
            bool complete = GetBoolean(network, "Complete", false);
            // The colour is ice only when capture is both available and complete. For example,
            // available = true with complete = false gives amber, and the grid status becomes
            // PARTIAL NETWORK COVERAGE.
            Color quality = available && complete ? Theme.Ice : Theme.Amber;
            // The banner has three lines: the mode prefix with the status and the event, loss,
            // decode and refresh counters, then the free-text Detail, and last the UTC coverage
            // window. Missing strings become empty text, and a missing Status shows as
            // UNAVAILABLE.
            string detail = (isRunning ? "LIVE" : "FINAL SESSION") + " — " + GetString(network, "Status", "UNAVAILABLE") +
                "  •  Events " + FormatNumber(GetDouble(network, "EventsObserved"), "N0") + "  •  Lost events/buffers " +
                FormatNumber(GetDouble(network, "EventsLost"), "N0") + "/" + FormatNumber(GetDouble(network, "BuffersLost"), "N0") +
                "  •  Decode errors " + FormatNumber(GetDouble(network, "DecodeErrors"), "N0") +
                "  •  Address refresh failures " + FormatNumber(GetDouble(network, "TopologyRefreshFailures"), "N0") +
                "\n" + GetString(network, "Detail", "") + "\nCoverage UTC: " + GetString(network, "StartedUtc", "") + " to " + GetString(network, "UpdatedUtc", "");
            if (!String.Equals(networkTrafficStatus.Text, detail, StringComparison.Ordinal)) networkTrafficStatus.Text = detail;
            if (networkTrafficStatus.ForeColor.ToArgb() != quality.ToArgb()) networkTrafficStatus.ForeColor = quality;
            // Picks one of three captions. Available and complete gives live totals, available but
            // incomplete gives partial coverage, and not available gives capture unavailable.
            SetGridStatus(networkTrafficGrid, available ? (complete ? "LIVE NETWORK SESSION TOTALS" : "PARTIAL NETWORK COVERAGE") : "NETWORK CAPTURE UNAVAILABLE", quality);
            // When capture is unavailable, an empty list stands in for the rows, so the grid is
            // cleared instead of showing stale totals.
            List<Dictionary<string, object>> rows = available ? LiveTableBridge.GetRows(network, "Rows") : new List<Dictionary<string, object>>();
            // Each row maps to the seven columns in schema order. Underscores in a category become
            // spaces, so A_B is shown as A B. The two Mbps rates are passed as null unless the
            // session is running with complete coverage, so finished or partial sessions show
            // blank rates but still show byte totals. The sort key passed is Sent, descending.
            FillGridFromValues(networkTrafficGrid, columns, rows.Select(row => new object[] {
                LiveTableBridge.GetString(row, "Category", "").Replace('_', ' '),
                LiveTableBridge.GetLong(row, "BytesSent"),
                LiveTableBridge.GetLong(row, "BytesReceived"),
                isRunning && complete ? LiveTableBridge.GetNullableDouble(row, "OutboundMbps") : null,
                isRunning && complete ? LiveTableBridge.GetNullableDouble(row, "InboundMbps") : null,
                LiveTableBridge.GetLong(row, "UdpBytesSent"),
                LiveTableBridge.GetLong(row, "UdpBytesReceived")
            }), "Sent", ListSortDirection.Descending);
        }

        /// <summary>
        /// Builds the traffic tab as inner tabs for downloads, uploads, all content and websites,
        /// each wrapping a new grid that is stored in a field. A short explanatory strip sits above
        /// the tabs.
        /// </summary>
        private Control BuildTrafficTab()
        {
            Panel page = new Panel();
            page.Dock = DockStyle.Fill;
            page.BackColor = Theme.Navy;
            Label helper = new Label();
            helper.Dock = DockStyle.Top;
            helper.Height = 52;
            helper.Padding = new System.Windows.Forms.Padding(15, 7, 15, 6);
            helper.BackColor = Theme.Panel;
            helper.ForeColor = Theme.Muted;
            helper.Font = new Font("Segoe UI", 8.8F);
            helper.Text = "TOP DOWNLOADS shows completed GET 200/206 responses sent from this server. 304 cache checks and WebDAV metadata are excluded. Click any column heading to sort; byte sizes are sorted numerically and your selected order remains active during live refreshes.";
            TabControl tabs = CreateInnerTabs();
            sitesGrid = CreateMetricGrid();
            filesGrid = CreateMetricGrid();
            uploadsGrid = CreateMetricGrid();
            allContentGrid = CreateMetricGrid();
            TabPage downloads = NewInnerTab("TOP DOWNLOADS");
            downloads.Controls.Add(WrapGrid("TOP DOWNLOADS FROM SERVER — CUMULATIVE SESSION", filesGrid));
            TabPage uploads = NewInnerTab("UPLOADS");
            uploads.Controls.Add(WrapGrid("UPLOADS RECEIVED BY SERVER — CUMULATIVE SESSION", uploadsGrid));
            TabPage all = NewInnerTab("ALL CONTENT");
            all.Controls.Add(WrapGrid("ALL FILES / URLS — CUMULATIVE ORIGIN TRAFFIC", allContentGrid));
            TabPage sites = NewInnerTab("WEBSITES");
            sites.Controls.Add(WrapGrid("IIS SITE NAMES — CUMULATIVE ORIGIN TRAFFIC", sitesGrid));
            tabs.TabPages.Add(downloads);
            tabs.TabPages.Add(uploads);
            tabs.TabPages.Add(all);
            tabs.TabPages.Add(sites);
            // The tabs are added before the helper, so the helper docks to the top first and the
            // tab control receives the remaining space.
            page.Controls.Add(tabs);
            page.Controls.Add(helper);
            return page;
        }

        /// <summary>
        /// Builds the requests area. It returns the inner TabControl itself rather than a panel,
        /// with tabs for request history, errors only and a status summary.
        /// </summary>
        private Control BuildRequestsTab()
        {
            TabControl tabs = CreateInnerTabs();
            recentGrid = CreateMetricGrid();
            errorRequestsGrid = CreateMetricGrid();
            statusGrid = CreateMetricGrid();
            classificationGrid = CreateMetricGrid();
            TabPage history = NewInnerTab("REQUEST HISTORY");
            history.Controls.Add(WrapGrid("COMPLETED IIS REQUESTS — CUMULATIVE SESSION HISTORY", recentGrid));
            TabPage errors = NewInnerTab("ERRORS ONLY");
            errors.Controls.Add(WrapGrid("HTTP 4XX / 5XX REQUESTS — CUMULATIVE SESSION", errorRequestsGrid));
            TabPage summary = NewInnerTab("STATUS SUMMARY");
            // The summary is a 2×2 table. Row 0 is a fixed 84 px band for the health label, which
            // spans both columns. Row 1 takes the rest, split 70/30 between the status grid and
            // the classification grid.
            TableLayoutPanel grids = new TableLayoutPanel();
            grids.Dock = DockStyle.Fill;
            grids.ColumnCount = 2;
            grids.RowCount = 2;
            grids.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70F));
            grids.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            grids.RowStyles.Add(new RowStyle(SizeType.Absolute, 84F));
            grids.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            statusHealthLabel = new Label();
            statusHealthLabel.Dock = DockStyle.Fill;
            statusHealthLabel.Margin = new System.Windows.Forms.Padding(6);
            statusHealthLabel.Padding = new System.Windows.Forms.Padding(16, 12, 16, 10);
            statusHealthLabel.BackColor = Color.FromArgb(16, 49, 91);
            statusHealthLabel.ForeColor = Theme.Muted;
            statusHealthLabel.Font = new Font("Segoe UI Semibold", 10F);
            statusHealthLabel.Text = "HEALTH CHECK: Waiting for the selected IIS sites to produce completed requests.";
            grids.Controls.Add(statusHealthLabel, 0, 0);
            grids.SetColumnSpan(statusHealthLabel, 2);
            grids.Controls.Add(WrapGrid("HTTP STATUS MEANING, AFFECTED IIS SITE, AND ACTION", statusGrid), 0, 1);
            grids.Controls.Add(WrapGrid("REQUEST CLASSIFICATION — HEURISTIC", classificationGrid), 1, 1);
            summary.Controls.Add(grids);
            tabs.TabPages.Add(history);
            tabs.TabPages.Add(errors);
            tabs.TabPages.Add(summary);
            return tabs;
        }

        /// <summary>
        /// Returns a new tab control on each call, so each tab area owns its own instance. With the
        /// fixed size mode every tab header is 175 × 36 px whatever its caption length, and the
        /// flat-button look drops the standard tab frame.
        /// </summary>
        private static TabControl CreateInnerTabs()
        {
            return new TabControl
            {
                Dock = DockStyle.Fill,
                Appearance = TabAppearance.FlatButtons,
                ItemSize = new Size(175, 36),
                SizeMode = TabSizeMode.Fixed,
                Font = new Font("Segoe UI Semibold", 9F),
                Padding = new Point(14, 5)
            };
        }

        /// <summary>
        /// The page padding is zero so that the wrapped grid placed on the page reaches its edges.
        /// </summary>
        private static TabPage NewInnerTab(string text)
        {
            return new TabPage(text)
            {
                BackColor = Theme.Navy,
                ForeColor = Theme.Silver,
                Padding = new System.Windows.Forms.Padding(0)
            };
        }

        /// <summary>
        /// Builds the full-log browser: a top bar with session and log-type selectors, a refresh
        /// button and a status label, above a viewer that holds both a grid and a read-only text
        /// box. Changing either selection or clicking refresh runs the same two steps.
        /// </summary>
        private Control BuildFullLogsTab()
        {
            Panel page = new Panel();
            page.Dock = DockStyle.Fill;
            page.BackColor = Theme.Navy;
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 70;
            top.BackColor = Theme.Navy2;
            top.Padding = new System.Windows.Forms.Padding(14, 10, 14, 10);
            // Holds its children in one unwrapped left-to-right row. The label, combo, label,
            // combo and button widths plus their right margins come to about
            // 72+6+280+18+72+6+310+18+145 = 927 px, before the button's own margin, inside the
            // 1040 px width.
            FlowLayoutPanel selector = new FlowLayoutPanel();
            selector.Dock = DockStyle.Left;
            selector.Width = 1040;
            selector.Height = 50;
            selector.WrapContents = false;
            selector.FlowDirection = FlowDirection.LeftToRight;
            selector.BackColor = Theme.Navy2;
            Label sessionLabel = CreateChooserLabel("SESSION");
            fullLogSessionCombo = CreateChooserCombo(280);
            // The fingerprint is reset before loading, in that order, so the load that follows
            // starts from a cleared fingerprint. The session combo has no items yet, so this
            // handler first fires once items are added and one is selected.
            fullLogSessionCombo.SelectedIndexChanged += delegate { ResetFullLogFingerprint(); LoadSelectedFullLog(true); };
            Label typeLabel = CreateChooserLabel("LOG TYPE");
            fullLogTypeCombo = CreateChooserCombo(310);
            foreach (LogDefinition definition in CreateLogDefinitions()) fullLogTypeCombo.Items.Add(definition);
            // The first definition is selected before the change handler below is attached.
            // Setting this initial index therefore does not start a load.
            if (fullLogTypeCombo.Items.Count > 0) fullLogTypeCombo.SelectedIndex = 0;
            fullLogTypeCombo.SelectedIndexChanged += delegate { ResetFullLogFingerprint(); LoadSelectedFullLog(true); };
            Button refresh = CreateButton("REFRESH VIEW", Theme.Ice, Color.FromArgb(20, 76, 127), 145);
            // Dock is reset to None whatever CreateButton set, so the button takes part in the
            // flow layout at a fixed 45 px height that matches the chooser labels.
            refresh.Dock = DockStyle.None;
            refresh.Height = 45;
            refresh.Click += delegate { ResetFullLogFingerprint(); LoadSelectedFullLog(true); };
            selector.Controls.Add(sessionLabel);
            selector.Controls.Add(fullLogSessionCombo);
            selector.Controls.Add(typeLabel);
            selector.Controls.Add(fullLogTypeCombo);
            selector.Controls.Add(refresh);
            fullLogStatus = new Label();
            fullLogStatus.Dock = DockStyle.Fill;
            fullLogStatus.TextAlign = ContentAlignment.MiddleRight;
            fullLogStatus.Padding = new System.Windows.Forms.Padding(12, 0, 4, 0);
            fullLogStatus.ForeColor = Theme.Muted;
            fullLogStatus.Font = new Font("Segoe UI Semibold", 8.5F);
            fullLogStatus.Text = "SELECT A SESSION AND LOG TYPE";
            fullLogStatus.AutoEllipsis = true;
            // The status label is added before the selector. The selector then docks left first,
            // and the status fills the rest of the bar with its text right-aligned next to it.
            top.Controls.Add(fullLogStatus);
            top.Controls.Add(selector);
            Panel viewer = new Panel();
            viewer.Dock = DockStyle.Fill;
            viewer.BackColor = Theme.Panel;
            viewer.Padding = new System.Windows.Forms.Padding(6);
            fullLogGrid = CreateGrid();
            // DisplayedCells sizes columns only from the rows currently on screen, not from every
            // row, which keeps sizing cheap for long logs.
            fullLogGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            // Long lines scroll horizontally instead of wrapping, and Consolas is monospaced, so
            // columns of plain-text logs stay aligned. The text box starts hidden, so the grid is
            // what shows first.
            fullLogText = new RichTextBox();
            fullLogText.Dock = DockStyle.Fill;
            fullLogText.ReadOnly = true;
            fullLogText.WordWrap = false;
            fullLogText.ScrollBars = RichTextBoxScrollBars.Both;
            fullLogText.BorderStyle = BorderStyle.None;
            fullLogText.BackColor = Theme.Panel;
            fullLogText.ForeColor = Theme.Silver;
            fullLogText.Font = new Font("Consolas", 9.5F);
            fullLogText.Visible = false;
            viewer.Controls.Add(fullLogText);
            viewer.Controls.Add(fullLogGrid);
            page.Controls.Add(viewer);
            page.Controls.Add(top);
            return page;
        }

        /// <summary>
        /// Builds a fixed 72 × 45 px caption whose height matches the refresh button, so the text
        /// lines up vertically with the other items in the selector row.
        /// </summary>
        private static Label CreateChooserLabel(string text)
        {
            return new Label
            {
                Text = text,
                ForeColor = Theme.Muted,
                Font = new Font("Segoe UI Semibold", 8.5F),
                Width = 72,
                Height = 45,
                Margin = new System.Windows.Forms.Padding(0, 0, 6, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        /// <summary>
        /// Builds a list-only combo box, which accepts no typed values. The 8 px top margin lowers
        /// the 32 px box inside the 45 px selector row.
        /// </summary>
        private static ComboBox CreateChooserCombo(int width)
        {
            return new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = width,
                Height = 32,
                Margin = new System.Windows.Forms.Padding(0, 8, 18, 0),
                BackColor = Theme.Panel,
                ForeColor = Theme.Silver,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F)
            };
        }

        /// <summary>
        /// Returns 22 log choices, in the order they appear in the log-type combo box. The third
        /// argument is true for exactly the 12 entries whose file names end in .csv and false for
        /// the .json and .txt entries.
        /// </summary>
        private static IEnumerable<LogDefinition> CreateLogDefinitions()
        {
            return new[]
            {
                new LogDefinition("Completed IIS request detail — full normally / sampled at high load", "COMPLETED_REQUESTS.csv", true),
                new LogDefinition("Performance samples — three-second history", "PERFORMANCE_SAMPLES.csv", true),
                new LogDefinition("IIS Site Name totals", "WEBSITE_TOTALS.csv", true),
                new LogDefinition("File / URL totals", "FILE_URL_TOTALS.csv", true),
                new LogDefinition("Logged client / proxy IP totals (not visitors)", "CLIENT_TOTALS.csv", true),
                new LogDefinition("HTTP status totals", "HTTP_STATUS_TOTALS.csv", true),
                new LogDefinition("Request classifications", "REQUEST_CLASSIFICATION_TOTALS.csv", true),
                new LogDefinition("HTTP method totals", "HTTP_METHOD_TOTALS.csv", true),
                new LogDefinition("User-agent / bot totals", "USER_AGENT_TOTALS.csv", true),
                new LogDefinition("LAN / external TCP-UDP totals and coverage", "NETWORK_TRAFFIC.json", false),
                new LogDefinition("Active request snapshots", "ACTIVE_REQUEST_SNAPSHOTS.csv", true),
                new LogDefinition("IIS site inventory", "IIS_SITE_INVENTORY.csv", true),
                new LogDefinition("Read-only field capabilities", "READ_ONLY_FIELD_CAPABILITIES.csv", true),
                new LogDefinition("Session summary", "SUMMARY.txt", false),
                new LogDefinition("Live text dashboard", "LIVE_DASHBOARD.txt", false),
                new LogDefinition("Errors and warnings", "ERRORS_COMPACT.txt", false),
                new LogDefinition("IIS configuration integrity", "IIS_CONFIGURATION_INTEGRITY.txt", false),
                new LogDefinition("Monitor storage budget", "STORAGE_BUDGET.txt", false),
                new LogDefinition("Session configuration", "CONFIGURATION.txt", false),
                new LogDefinition("Live metrics JSON", "LIVE_METRICS.json", false),
                new LogDefinition("Live table snapshot JSON", "LIVE_TABLES.json", false),
                new LogDefinition("Final run result JSON", "RUN_RESULT.json", false)
            };
        }
    }
}
