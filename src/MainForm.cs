/*
 * Builds the main dashboard window of an IIS monitor and drives its refresh cycle. The constructor
 * fixes the result folders under the Desktop, creates the engine manager and a JSON serializer,
 * then lays out a header, a control bar and a tab set. When the form is first shown it refreshes
 * the dashboard once, queues engine start-up on the message loop, and starts a 3-second dashboard
 * timer, a 500 ms live-counter timer and a 1-second license check. Resizing pauses the two refresh
 * timers while the window is minimized or empty, and restarts them with a single queued repaint
 * when it returns. Buttons route to start, stop, package and log-management actions, and switching
 * tabs triggers a dashboard refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace CynoVan.IISMonitor
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Row caps for the full-log, request-history, fallback aggregate and live aggregate views;
        /// each counts rows, not bytes.
        /// </summary>
        private const int FullLogDisplayRowLimit = 2000;
        private const int RequestHistoryDisplayRowLimit = 2000;
        private const int LegacyAggregateFallbackRowLimit = 5000;
        private const int LiveAggregateDisplayRowLimit = 500;
        /// <summary>
        /// Lines read from the top of the file-aggregate CSV, its header line included.
        /// </summary>
        private const int FileAggregateCsvReadLimit = 10002;
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes, a 2 MiB ceiling on full-log text shown at once.
        /// </summary>
        private const int FullLogTextDisplayByteLimit = 2 * 1024 * 1024;
        /// <summary>
        /// Win32 message 11; sent through the SendMessage import with wParam 0 it stops a window
        /// from repainting, and with 1 it lets painting resume.
        /// </summary>
        private const int WM_SETREDRAW = 11;
        /// <summary>
        /// Fixed once in the constructor: resultRoot is a fixed folder under the Desktop and
        /// currentRoot is its Current subfolder.
        /// </summary>
        private readonly string desktopRoot;
        private readonly string resultRoot;
        private readonly string currentRoot;
        private readonly EngineManager engine;
        /// <summary>
        /// Both timers are Windows Forms timers, so their Tick handlers run on the UI thread and
        /// may touch controls directly.
        /// </summary>
        private readonly Timer refreshTimer;
        private readonly Timer liveCounterTimer;
        private readonly JavaScriptSerializer serializer;
        private Label statePill;
        private Label elapsedLabel;
        private Label healthLabel;
        private Label configurationNoticeLabel;
        private Label originSummaryLabel;
        private Label lastUpdateLabel;
        private ComboBox durationCombo;
        private Button startButton;
        private Button stopButton;
        private Button packageButton;
        private Button manageLogsButton;
        private TabControl mainTabs;
        private TabPage trafficTab;
        private TabPage requestsTab;
        private TabPage fullLogsTab;
        private DataGridView networkTrafficGrid;
        private Label networkTrafficStatus;
        private KpiCard connectionsCard;
        private KpiCard rpsCard;
        private KpiCard queueCard;
        private KpiCard rejectedCard;
        private KpiCard errorsCard;
        private KpiCard outboundCard;
        private KpiCard cpuCard;
        private KpiCard memoryCard;
        private KpiCard workerCard;
        private KpiCard storageCard;
        private Chart networkChart;
        private Chart loadChart;
        private Chart resourceChart;
        private DataGridView sitesGrid;
        private DataGridView filesGrid;
        private DataGridView uploadsGrid;
        private DataGridView allContentGrid;
        private DataGridView recentGrid;
        private DataGridView errorRequestsGrid;
        private DataGridView statusGrid;
        private DataGridView classificationGrid;
        private DataGridView fullLogGrid;
        private RichTextBox fullLogText;
        private ComboBox fullLogSessionCombo;
        private ComboBox fullLogTypeCombo;
        private Label fullLogStatus;
        private Label statusHealthLabel;
        private RichTextBox safetyText;
        /// <summary>
        /// Links each grid to the label that reports its status, one label per grid.
        /// </summary>
        private readonly Dictionary<DataGridView, Label> gridStatusLabels = new Dictionary<DataGridView, Label>();
        private readonly System.Windows.Forms.Timer licenseTimer;
        private bool licensePolling;
        private bool licenseExpired;
        private Form progressWindow;
        /// <summary>
        /// Form-level flags for an operation in progress and for the stages of closing the window.
        /// </summary>
        private bool operationRunning;
        private bool closeRequested;
        private bool closeCleanupRunning;
        private bool allowClose;
        private bool updatingLogSelectors;
        /// <summary>
        /// Set while a restore refresh is posted but has not yet run, so repeated Resize events
        /// queue only one.
        /// </summary>
        private bool restoreRefreshQueued;
        private bool lastMetricsClaimedActive;
        private string lastMetricStamp = string.Empty;
        /// <summary>
        /// A length of -1 matches no real file, so the first comparison against a loaded log always
        /// reads as a change.
        /// </summary>
        private string fullLogLoadedPath = string.Empty;
        private long fullLogLoadedLength = -1;
        private DateTime fullLogLoadedWriteUtc = DateTime.MinValue;
        /// <summary>
        /// Same sentinel scheme as the full-log fields, tracked separately for the chart data.
        /// </summary>
        private string chartLoadedPath = string.Empty;
        private long chartLoadedLength = -1;
        private DateTime chartLoadedWriteUtc = DateTime.MinValue;
        /// <summary>
        /// -1 and empty strings stand for "nothing rendered yet", so the first real values always
        /// differ from them.
        /// </summary>
        private long lastRenderedCompletedRequests = -1;
        private long lastRenderedLiveTablesRevision = -1;
        private string lastRenderedCollectorState = string.Empty;
        private string lastRenderedSession = string.Empty;
        private string lastRenderedRunState = string.Empty;
        private PerformanceCounter liveConnectionsCounter;
        /// <summary>
        /// DateTime.MinValue lies before any current time, so a retry is allowed as soon as the
        /// form starts.
        /// </summary>
        private DateTime liveCounterRetryAfterUtc = DateTime.MinValue;
        private readonly Dictionary<DataGridView, GridSortState> gridSortStates = new Dictionary<DataGridView, GridSortState>();
        /// <summary>
        /// Static readonly with no initializer, so it holds false.
        /// </summary>
        private static readonly bool MemorySafetyNoticeEnabled;

        /// <summary>
        /// Plain user32 SendMessage, used with WM_SETREDRAW above.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Read-only view of the flag that also blocks timer restarts in MainForm_Resize.
        /// </summary>
        internal bool LicenseExpired { get { return licenseExpired; } }

        internal MainForm(LicenseSnapshot initialLicense)
        {
            // Everything the monitor writes is rooted at the current user's Desktop, and the
            // engine manager gets the same root.
            desktopRoot = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            resultRoot = Path.Combine(desktopRoot, "AI Creations Now IIS Monitor Results");
            currentRoot = Path.Combine(resultRoot, "Current");
            engine = new EngineManager(desktopRoot);
            serializer = new JavaScriptSerializer();
            // A live Full Logs session can contain tens of megabytes of JSON.
            // Allow a bounded ceiling large enough for deliberate field coverage
            // while preventing an unstable JSON file from exhausting memory.
            serializer.MaxJsonLength = 128 * 1024 * 1024;
            // The title joins the application version with a suffix taken from the license
            // snapshot passed in.
            Text = "IIS Monitor 3 - " + AppInfo.Version + " - " + initialLicense.TitleSuffix;
            StartPosition = FormStartPosition.CenterScreen;
            // The window can shrink to 1180 x 760 at most; it opens at 1520 x 930.
            MinimumSize = new Size(1180, 760);
            Size = new Size(1520, 930);
            BackColor = Theme.Navy;
            ForeColor = Theme.Silver;
            Font = new Font("Segoe UI", 9.5f);
            // Double buffering reduces flicker when the charts and grids repaint on every timer
            // tick.
            DoubleBuffered = true;
            TrySetIcon();
            BuildInterface();
            // The full dashboard refresh runs every 3000 ms, six times slower than the live
            // counters.
            refreshTimer = new Timer();
            refreshTimer.Interval = 3000;
            refreshTimer.Tick += (object sender, EventArgs e) => RefreshDashboard();
            // Live counters refresh more often than the full dashboard.
            liveCounterTimer = new Timer();
            liveCounterTimer.Interval = 500;
            liveCounterTimer.Tick += (object sender, EventArgs e) => RefreshFastLiveCounters();
            // Pause both timers while minimized and restart them when the window
            // is restored, then repaint and refresh the dashboard.
            Resize += MainForm_Resize;
            // The first refresh runs at once. BeginInvoke posts InitializeEngine to the message
            // queue, so it runs only after every Shown handler has returned, including the license
            // handler attached below.
            Shown += (object sender, EventArgs e) =>
            {
                RefreshDashboard();
                BeginInvoke((MethodInvoker)(() => InitializeEngine()));
                refreshTimer.Start();
                liveCounterTimer.Start();
            };
            // The license is checked once a second, independently of the pause while minimized.
            licenseTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            licenseTimer.Tick += (object sender, EventArgs e) => CheckSessionLicense();
            // Shown handlers run in the order they were attached, so this one starts after the
            // dashboard timers, and its immediate check does not wait for the first tick.
            Shown += (object sender, EventArgs e) =>
            {
                licenseTimer.Start();
                CheckSessionLicense();
            };
            // On close the progress window is hidden, and the license timer is stopped before it
            // is disposed so no Tick arrives afterwards.
            FormClosed += (object sender, FormClosedEventArgs e) =>
            {
                HideOperationProgress();
                licenseTimer.Stop();
                licenseTimer.Dispose();
            };
            FormClosing += MainForm_FormClosing;
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            // Once the license has expired, resizing never restarts the timers.
            if (refreshTimer == null || licenseExpired || IsDisposed || Disposing) return;
            // A zero-width or zero-height client area counts as minimized: there is nothing to
            // paint, so both timers stop.
            if (WindowState == FormWindowState.Minimized || ClientSize.Width <= 0 || ClientSize.Height <= 0)
            {
                refreshTimer.Stop();
                liveCounterTimer.Stop();
                return;
            }

            // Chart and DataGridView painting is deferred while a form is
            // suspended. These restart the normal timers without leaving a stale
            // paint job when Windows brings the dashboard back forward.
            refreshTimer.Start();
            liveCounterTimer.Start();
            // BeginInvoke needs a window handle and throws InvalidOperationException without one;
            // the flag keeps a burst of Resize events, such as a drag, down to one queued refresh.
            if (restoreRefreshQueued || !IsHandleCreated) return;
            restoreRefreshQueued = true;
            try
            {
                // The posted delegate clears the flag first and then checks the window state
                // again, because the window may have been minimized or disposed before it runs.
                BeginInvoke((MethodInvoker)delegate
                {
                    restoreRefreshQueued = false;
                    if (IsDisposed || Disposing || WindowState == FormWindowState.Minimized) return;
                    if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
                    PerformLayout();
                    Invalidate(true);
                    RefreshDashboard();
                });
            }
            catch (ObjectDisposedException) { restoreRefreshQueued = false; }
            catch (InvalidOperationException) { restoreRefreshQueued = false; }
        }

        /// <summary>
        /// Windows Forms docks the control added last first, so the header takes the top edge, the
        /// control bar sits beneath it and the tabs fill what remains.
        /// </summary>
        private void BuildInterface()
        {
            Panel header = BuildHeader();
            Panel controlBar = BuildControlBar();
            mainTabs = BuildTabs();
            Controls.Add(mainTabs);
            Controls.Add(controlBar);
            Controls.Add(header);
        }

        private Panel BuildHeader()
        {
            GradientHeader header = new GradientHeader();
            header.Dock = DockStyle.Top;
            header.Height = 145;
            header.Padding = new Padding(24, 10, 24, 10);

            Panel identity = new Panel();
            identity.Dock = DockStyle.Fill;
            identity.Padding = new Padding(0);
            identity.BackColor = Color.Transparent;
            // The banner image is loaded from an embedded resource by its manifest name.
            BrandBannerView bannerView = new BrandBannerView(LoadEmbeddedImage("ZENRITRO.IISMonitor.Banner.png"));
            bannerView.Dock = DockStyle.Top;
            // Fixed banner height leaves room for the status text row.
            bannerView.Height = 96;
            bannerView.BackColor = Color.Transparent;
            bannerView.AccessibleName = "IIS Monitor 3 by AI Creations Now Software Development";

            // The status row is docked below the banner so the two never overlap.
            lastUpdateLabel = new Label();
            lastUpdateLabel.Text = "Waiting for live metrics";
            lastUpdateLabel.ForeColor = Theme.Muted;
            lastUpdateLabel.Dock = DockStyle.Top;
            lastUpdateLabel.Height = 25;
            lastUpdateLabel.Padding = new Padding(0, 2, 0, 0);
            lastUpdateLabel.TextAlign = ContentAlignment.MiddleCenter;
            lastUpdateLabel.AutoEllipsis = true;
            lastUpdateLabel.UseCompatibleTextRendering = false;
            // Because of reverse docking order, the banner added after the label docks first,
            // which keeps the label in the row below it.
            identity.Controls.Add(lastUpdateLabel);
            identity.Controls.Add(bannerView);

            Panel right = new Panel();
            right.Dock = DockStyle.Right;
            right.Width = 290;
            right.Padding = new Padding(10, 25, 0, 10);
            right.BackColor = Color.Transparent;
            statePill = new Label();
            statePill.Text = "READY";
            statePill.TextAlign = ContentAlignment.MiddleCenter;
            statePill.Font = new Font("Segoe UI Semibold", 11f);
            statePill.ForeColor = Color.White;
            statePill.BackColor = Theme.Blue;
            statePill.Dock = DockStyle.Top;
            statePill.Height = 42;
            statePill.Padding = new Padding(10);
            elapsedLabel = new Label();
            elapsedLabel.Text = "No active monitoring session";
            elapsedLabel.ForeColor = Theme.Muted;
            elapsedLabel.TextAlign = ContentAlignment.MiddleCenter;
            elapsedLabel.Dock = DockStyle.Top;
            elapsedLabel.Height = 40;
            // As in the header, statePill is added last so it docks above elapsedLabel.
            right.Controls.Add(elapsedLabel);
            right.Controls.Add(statePill);
            header.Controls.Add(identity);
            header.Controls.Add(right);
            return header;
        }

        private Panel BuildControlBar()
        {
            Panel bar = new Panel();
            bar.Dock = DockStyle.Top;
            bar.Height = 74;
            bar.BackColor = Theme.Navy2;
            bar.Padding = new Padding(24, 13, 24, 13);
            Label durationLabel = new Label();
            durationLabel.Text = "MONITORING DURATION";
            durationLabel.ForeColor = Theme.Muted;
            durationLabel.Font = new Font("Segoe UI Semibold", 8.5f);
            durationLabel.AutoSize = false;
            durationLabel.Width = 160;
            durationLabel.Dock = DockStyle.Left;
            durationLabel.TextAlign = ContentAlignment.MiddleLeft;
            durationCombo = new ComboBox();
            durationCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            // Durations run from 1 hour up to 168 hours, a full week; 24 hours is selected at
            // start.
            durationCombo.Items.AddRange(new object[] { "1 hour", "6 hours", "12 hours", "24 hours", "48 hours", "72 hours", "168 hours" });
            durationCombo.SelectedItem = "24 hours";
            durationCombo.Width = 125;
            durationCombo.Dock = DockStyle.Left;
            durationCombo.BackColor = Theme.Panel;
            durationCombo.ForeColor = Theme.Silver;
            durationCombo.FlatStyle = FlatStyle.Flat;
            durationCombo.Margin = new Padding(0, 5, 16, 5);
            startButton = CreateButton("START MONITORING", Theme.Green, Color.FromArgb(10, 105, 70), 178);
            startButton.Click += (object sender, EventArgs e) => StartMonitoring();
            // In control text "&&" shows one literal ampersand, since a single "&" marks a
            // keyboard mnemonic.
            stopButton = CreateButton("STOP && FINALIZE", Theme.Red, Color.FromArgb(142, 27, 50), 170);
            // Stop starts disabled, so at launch only starting is offered.
            stopButton.Enabled = false;
            stopButton.Click += (object sender, EventArgs e) => StopMonitoring();
            packageButton = CreateButton("PACKAGE LATEST", Theme.Ice, Color.FromArgb(20, 76, 127), 160);
            packageButton.Click += (object sender, EventArgs e) => PackageLatest();
            manageLogsButton = CreateButton("MANAGE MONITOR LOGS", Theme.Amber, Color.FromArgb(92, 61, 14), 205);
            manageLogsButton.Click += (object sender, EventArgs e) => ShowMonitorLogManager();
            // Added in reverse, so the left-docked duration label ends up leftmost with the combo
            // box beside it.
            bar.Controls.Add(manageLogsButton);
            bar.Controls.Add(packageButton);
            bar.Controls.Add(stopButton);
            bar.Controls.Add(startButton);
            bar.Controls.Add(durationCombo);
            bar.Controls.Add(durationLabel);
            return bar;
        }

        private TabControl BuildTabs()
        {
            TabControl tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.Appearance = TabAppearance.FlatButtons;
            // The fixed size mode gives every tab header the same 175 x 42 box, whatever its text.
            tabs.ItemSize = new Size(175, 42);
            tabs.SizeMode = TabSizeMode.Fixed;
            tabs.Font = new Font("Segoe UI Semibold", 10f);
            tabs.Padding = new Point(16, 7);
            // Pages are built in one order but added in another, so LAN & EXTERNAL appears second,
            // right after the overview.
            TabPage overview = NewTab("LIVE OVERVIEW");
            overview.Controls.Add(BuildOverview());
            trafficTab = NewTab("SITES & CONTENT");
            trafficTab.Controls.Add(BuildTrafficTab());
            requestsTab = NewTab("REQUESTS & ERRORS");
            requestsTab.Controls.Add(BuildRequestsTab());
            fullLogsTab = NewTab("FULL LOGS");
            fullLogsTab.Controls.Add(BuildFullLogsTab());
            TabPage safety = NewTab("SAFETY & HELP");
            safety.Controls.Add(BuildSafetyTab());
            TabPage network = NewTab("LAN & EXTERNAL");
            network.Controls.Add(BuildNetworkTab());
            tabs.TabPages.Add(overview);
            tabs.TabPages.Add(network);
            tabs.TabPages.Add(trafficTab);
            tabs.TabPages.Add(requestsTab);
            tabs.TabPages.Add(fullLogsTab);
            tabs.TabPages.Add(safety);
            // A tab switch refreshes at once instead of waiting up to 3 s for the next timer tick.
            tabs.SelectedIndexChanged += (object sender, EventArgs e) => RefreshDashboard();
            return tabs;
        }

        private TabPage NewTab(string text)
        {
            // Every tab shares the navy theme and 16-pixel inner padding.
            return new TabPage(text) { BackColor = Theme.Navy, ForeColor = Theme.Silver, Padding = new Padding(16) };
        }
    }
}
