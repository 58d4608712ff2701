/*
 * Drives the main window's dashboard refresh and its background operations. RefreshDashboard reads
 * a JSON metrics snapshot from the current root. When no live snapshot exists and the task status
 * does not claim to be running, it may fall back to the latest finalized session's snapshot, then
 * hands the dictionary to ApplyMetrics, which sets buttons, the state pill, health labels, KPI
 * cards and charts. RunWorker and BeginCloseCleanup run work on the thread pool and return to the
 * UI thread through BeginInvoke. SetOperationState sets the shared operationRunning flag, and both
 * refresh methods skip their work while it is true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CynoVan.IISMonitor
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Stops the refresh and live-counter timers and releases the performance counter before
        /// the engine is removed, so no tick reads files or counters during teardown. On success,
        /// allowClose lets the follow-up Close call through. On failure, the form stays open and
        /// the flags are reset so that closing again retries.
        /// </summary>
        private void BeginCloseCleanup()
        {
            // Lets only one cleanup run at a time, and does nothing once closing has already been
            // allowed.
            if (closeCleanupRunning || allowClose) return;
            closeCleanupRunning = true;
            // Clears the pending request so that a worker completing later does not see it; the
            // closeCleanupRunning guard still blocks re-entry while this cleanup runs.
            closeRequested = false;
            refreshTimer.Stop();
            liveCounterTimer.Stop();
            DisposeFastLiveCounters();
            // The state text contains "FINALIZ", so SetOperationState marks the form busy and
            // shows the progress window titled "Finalizing monitoring...".
            SetOperationState(true, "FINALIZING & REMOVING ENGINE");
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // This blocking call runs on a pool thread; the UI is touched only inside the
                    // BeginInvoke delegates below.
                    engine.StopAndRemove();
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        HideOperationProgress();
                        // Set before Close so the guard at the top of this method returns and the
                        // form is allowed to close.
                        allowClose = true;
                        Close();
                    }));
                }
                catch (Exception ex)
                {
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        // Resetting the flag lets a later close attempt start cleanup again.
                        // Timers are restarted only when the license is not expired, so an expired
                        // session stays frozen.
                        closeCleanupRunning = false;
                        SetOperationState(false, "ATTENTION");
                        if (!licenseExpired)
                        {
                            refreshTimer.Start();
                            liveCounterTimer.Start();
                        }
                        MessageBox.Show(
                            "The application stayed open because its temporary monitoring task could not be removed automatically:\n\n" +
                            ex.Message + "\n\n" +
                            "Close the application again to retry.",
                            "Automatic Cleanup Needs Attention",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }));
                }
            });
        }

        /// <summary>
        /// Runs work on a pool thread and delivers its string result to completed on the UI thread.
        /// An exception from work is captured instead of being thrown on the pool thread, then
        /// rethrown on the UI thread. There it lands in the same catch as exceptions from
        /// completed, and errorTitle prefixes the message box text.
        /// </summary>
        private void RunWorker(Func<string> work, Action<string> completed, string errorTitle)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string result = null;
                Exception failure = null;
                // The failure is kept in a local so the UI-thread delegate can decide whether to
                // report it or ignore it.
                try { result = work(); }
                catch (Exception ex) { failure = ex; }
                try
                {
                    // BeginInvoke throws these two exceptions when the form or its handle is gone;
                    // they are swallowed because there is no window left to update.
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        // The progress window is removed first on every path, whether the work
                        // succeeded, failed or became irrelevant.
                        HideOperationProgress();
                        try
                        {
                            // If a close, close cleanup or license expiry happened while the work
                            // ran, the result and any failure are discarded and only the busy
                            // state is cleared. The return still runs the finally block below.
                            if (licenseExpired || closeRequested || closeCleanupRunning)
                            {
                                SetOperationState(false, "FINALIZING MONITORING");
                                return;
                            }
                            // Rethrowing here sends the worker's exception into the catch below,
                            // so both error sources are handled in one place.
                            if (failure != null) throw failure;
                            completed(result);
                        }
                        catch (Exception ex)
                        {
                            SetOperationState(false, "ATTENTION");
                            // No dialog is shown when the form is closing or the license has
                            // expired, so a message box cannot block shutdown.
                            if (!licenseExpired && !closeRequested)
                                MessageBox.Show(this, errorTitle + ":\n\n" + ex.Message, "IIS Monitor 3", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        finally
                        {
                            // A close or expiry that arrived during the operation starts cleanup
                            // only once operationRunning is false. If it is still true here, no
                            // cleanup is started from this completion.
                            if ((closeRequested || licenseExpired) && !operationRunning)
                                BeginCloseCleanup();
                        }
                    }));
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            });
        }

        /// <summary>
        /// Shows a modeless, owned dialog with a marquee bar. Any earlier window is closed first,
        /// so the progressWindow field refers to at most one window.
        /// </summary>
        private void ShowOperationProgress(string state)
        {
            HideOperationProgress();
            // Show(this) needs a live owner handle, so nothing is shown while the form is
            // disposed, disposing or has no handle yet.
            if (IsDisposed || Disposing || !IsHandleCreated) return;

            // The title is picked by substring, with "FINALIZ" checked first. "FINALIZING &
            // REMOVING ENGINE" gives "Finalizing monitoring...", a state containing "START" gives
            // "Starting monitoring...", and anything else (such as a VERIFY or DISCOVER state)
            // gives "Preparing monitoring...".
            string title = state.IndexOf("FINALIZ", StringComparison.OrdinalIgnoreCase) >= 0 ? "Finalizing monitoring..." :
                state.IndexOf("START", StringComparison.OrdinalIgnoreCase) >= 0 ? "Starting monitoring..." :
                "Preparing monitoring...";
            progressWindow = new Form();
            progressWindow.Text = "IIS Monitor 3";
            progressWindow.FormBorderStyle = FormBorderStyle.FixedDialog;
            // Without a control box the user cannot dismiss the dialog; it goes away only through
            // HideOperationProgress.
            progressWindow.ControlBox = false;
            progressWindow.ShowInTaskbar = false;
            progressWindow.StartPosition = FormStartPosition.CenterParent;
            progressWindow.AutoScaleMode = AutoScaleMode.Font;
            progressWindow.Font = new Font("Segoe UI", 10F);
            progressWindow.ClientSize = new Size(430, 138);
            progressWindow.BackColor = Theme.Panel;
            progressWindow.ForeColor = Theme.Silver;
            // The dialog gets its own copy of the icon instead of sharing the main form's
            // instance.
            if (Icon != null) progressWindow.Icon = (Icon)Icon.Clone();

            Label header = new Label { Text = title, AutoSize = false, Dock = DockStyle.Top, Height = 38, Padding = new Padding(16, 12, 12, 0), Font = new Font("Segoe UI Semibold", 11F) };
            Label body = new Label { Text = "The operation is running. Please wait while the monitoring engine completes its work.", AutoSize = false, Dock = DockStyle.Top, Height = 54, Padding = new Padding(16, 8, 16, 0) };
            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(16, 4, 16, 14) };
            ProgressBar progress = new ProgressBar { Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 28 };
            bar.Controls.Add(progress);
            // WinForms docks controls in reverse of the order they were added. Adding body before
            // header puts the header at the very top with the body beneath it, while the bar docks
            // to the bottom.
            progressWindow.Controls.Add(body);
            progressWindow.Controls.Add(header);
            progressWindow.Controls.Add(bar);
            progressWindow.Show(this);
        }

        /// <summary>
        /// Clears the field before closing the window, so a re-entrant call sees null and does
        /// nothing. Does nothing when no window exists or it is already disposed.
        /// </summary>
        private void HideOperationProgress()
        {
            Form win = progressWindow;
            progressWindow = null;
            if (win != null && !win.IsDisposed)
            {
                win.Close();
                win.Dispose();
            }
        }

        /// <summary>
        /// Records the busy flag that RunWorker, RefreshDashboard and RefreshFastLiveCounters
        /// check. The progress window appears only for busy states whose text contains START,
        /// FINALIZ, VERIFY or DISCOVER; other busy states only disable controls and show the wait
        /// cursor.
        /// </summary>
        private void SetOperationState(bool busy, string state)
        {
            operationRunning = busy;
            if (!busy)
            {
                HideOperationProgress();
            }
            else if (state.IndexOf("START", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     state.IndexOf("FINALIZ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     state.IndexOf("VERIFY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     state.IndexOf("DISCOVER", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ShowOperationProgress(state);
            }
            // Action buttons and the duration choice are disabled while busy or once the license
            // has expired. Stop is always disabled here and is enabled again only by the refresh
            // code when the snapshot or task status claims the worker is active.
            startButton.Enabled = !busy && !licenseExpired;
            stopButton.Enabled = false;
            packageButton.Enabled = !busy && !licenseExpired;
            manageLogsButton.Enabled = !busy && !licenseExpired;
            durationCombo.Enabled = !busy && !licenseExpired;
            statePill.Text = state;
            // Amber marks an operation in progress and blue marks idle; ApplyMetrics later
            // replaces this color from the snapshot.
            statePill.BackColor = busy ? Theme.Amber : Theme.Blue;
            UseWaitCursor = busy;
        }

        /// <summary>
        /// Takes the text before the first space of the selected item, so "12 hours" gives 12. With
        /// no selection, blank text or a non-numeric first token, it returns 24.
        /// </summary>
        private int ParseDurationHours()
        {
            string text = Convert.ToString(durationCombo.SelectedItem, CultureInfo.InvariantCulture);
            int value;
            if (string.IsNullOrWhiteSpace(text) || !int.TryParse(text.Split(' ')[0], out value)) return 24;
            return value;
        }

        /// <summary>
        /// Builds the warning with singular and plural forms; for example, 5 sites and 24 hours
        /// gives "You selected 5 websites for 24 hours." Button2 (No) is the default, so pressing
        /// Enter declines. Returns true only when Yes is clicked.
        /// </summary>
        private bool ConfirmMemorySafety(int hours, int selectedSiteCount)
        {
            string duration = hours == 1 ? "1 hour" : hours.ToString(CultureInfo.CurrentCulture) + " hours";
            string scope = selectedSiteCount == 1 ? "1 website" : selectedSiteCount.ToString(CultureInfo.CurrentCulture) + " websites";
            string warning =
                "You selected " + scope + " for " + duration + "." + Environment.NewLine + Environment.NewLine +
                "Long monitoring sessions can use significant memory." + Environment.NewLine + Environment.NewLine +
                "An earlier build reached about 3.8 GB after 20 hours while monitoring five relatively low-traffic websites using Cloudflare caching. It could exceed 4 GB during a 24-hour session." + Environment.NewLine + Environment.NewLine +
                "This test version is designed to reduce that memory growth, but actual use still depends on traffic and session length. Watch IIS + MONITOR RAM on the main screen. If available memory becomes low, stop and finalize the session." + Environment.NewLine + Environment.NewLine +
                "Start monitoring?";
            return MessageBox.Show(this, warning, "Memory Use Notice", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        private void RefreshDashboard()
        {
            // Skips the refresh while an operation runs or when the form is gone, minimized or has
            // an empty client area, so no file reads happen in those states.
            if (operationRunning || IsDisposed || Disposing || !IsHandleCreated || WindowState == FormWindowState.Minimized || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            string path = Path.Combine(currentRoot, "LIVE_METRICS.json");
            // A missing file and an unreadable or partly written file both come back as null, so
            // the code below treats them the same way.
            Dictionary<string, object> metrics = TryReadMetricsSnapshot(path);
            bool hasLiveSnapshot = metrics != null;
            // TASK_STATUS.txt is read only when there is no live snapshot; with a snapshot, the &&
            // short-circuits.
            bool statusClaimsActive = !hasLiveSnapshot && CurrentTaskStatusClaimsActive();
            // FinalSessionDisplayRules decides from these two flags whether a finalized session's
            // snapshot should be shown in place of live data.
            if (FinalSessionDisplayRules.ShouldLoadHistoricalSnapshot(hasLiveSnapshot, statusClaimsActive))
            {
                metrics = TryReadLatestFinalSessionMetrics();
            }
            if (metrics != null)
            {
                ApplyMetrics(metrics);
                // Tables are rebuilt only while the traffic or requests tab is visible, so hidden
                // tables cost nothing on each tick.
                if (mainTabs != null && (ReferenceEquals(mainTabs.SelectedTab, trafficTab) || ReferenceEquals(mainTabs.SelectedTab, requestsTab)))
                {
                    // A negative count is clamped to 0. Because the cast is checked, a value
                    // beyond the long range throws OverflowException, which this method does not
                    // catch.
                    long completedRequests = checked((long)Math.Max(0D, GetDouble(metrics, "CompletedRequests")));
                    long liveTablesRevision = LiveTableBridge.GetLong(metrics, "LiveTablesRevision");
                    // Live tables count only when the revision is positive and the JSON text is
                    // non-blank; otherwise change detection falls back to the completed request
                    // count.
                    bool hasLiveTables = liveTablesRevision > 0 && !string.IsNullOrWhiteSpace(GetString(metrics, "LiveTablesJson", string.Empty));
                    string collectorState = GetString(metrics, "W3CCollectorState", string.Empty);
                    string sessionPath = GetString(metrics, "SessionDirectory", string.Empty);
                    string runState = GetString(metrics, "State", string.Empty);
                    // With live tables, revision 7 against a last-rendered 6 counts as changed.
                    // Without them, 120 completed requests against a last-rendered 118 counts as
                    // changed.
                    bool tableVersionChanged = hasLiveTables ? (liveTablesRevision != lastRenderedLiveTablesRevision) : (completedRequests != lastRenderedCompletedRequests);
                    if (tableVersionChanged || !string.Equals(collectorState, lastRenderedCollectorState, StringComparison.Ordinal) ||
                        !string.Equals(sessionPath, lastRenderedSession, StringComparison.OrdinalIgnoreCase) || !string.Equals(runState, lastRenderedRunState, StringComparison.Ordinal))
                    {
                        // The last-rendered values are stored only when RefreshTables reports
                        // success, so a failed render is tried again on the next tick.
                        if (RefreshTables(metrics))
                        {
                            lastRenderedCompletedRequests = completedRequests;
                            // Stores 0 when there were no live tables, so any later positive
                            // revision counts as a change.
                            lastRenderedLiveTablesRevision = hasLiveTables ? liveTablesRevision : 0;
                            lastRenderedCollectorState = collectorState;
                            lastRenderedSession = sessionPath;
                            lastRenderedRunState = runState;
                        }
                    }
                }
                if (mainTabs != null && ReferenceEquals(mainTabs.SelectedTab, fullLogsTab))
                {
                    RefreshFullLogViewer(metrics, false);
                }
            }
            else
            {
                // A non-empty stamp means ApplyMetrics ran earlier, so the values left on screen
                // are from a previous snapshot and are labeled as historical.
                bool hasRetainedSession = !string.IsNullOrWhiteSpace(lastMetricStamp);
                // If the last applied snapshot claimed the worker was active, a missing file is
                // treated as a temporary read gap and not as a stopped worker, so Stop & Finalize
                // stays enabled.
                bool taskStillActive = lastMetricsClaimedActive || CurrentTaskStatusClaimsActive();
                startButton.Enabled = !taskStillActive;
                stopButton.Enabled = taskStillActive;
                durationCombo.Enabled = !taskStillActive;
                // Packaging is offered only when a Sessions folder exists under resultRoot and no
                // worker is active.
                packageButton.Enabled = !taskStillActive && Directory.Exists(Path.Combine(resultRoot, "Sessions"));
                manageLogsButton.Enabled = true;
                statePill.Text = taskStillActive ? "WORKER ACTIVE • TELEMETRY FILE RETRY" : (hasRetainedSession ? "LAST COMPLETED SESSION — NOT LIVE" : "READY");
                statePill.BackColor = taskStillActive ? Theme.Amber : Theme.Blue;
                elapsedLabel.Text = taskStillActive ? "Worker status remains active  •  Stop & Finalize is available" : (hasRetainedSession ? "Finalized  •  No live session detected" : "No live session detected");
                lastUpdateLabel.Text = taskStillActive ? "The atomic metrics file is temporarily unavailable; the GUI did not declare the worker dead" : (hasRetainedSession ? "Retained values below are historical—not live telemetry" : "Press Start Monitoring to begin");
                // The overview is marked live while the worker is active or when nothing is
                // retained; it is marked historical only when retained values from a finished
                // session are on screen.
                SetOverviewSessionScope(taskStillActive || !hasRetainedSession);

                // The configuration notice is hidden only when no values are retained; otherwise
                // it keeps the visibility set by the last ApplyMetrics.
                if (!hasRetainedSession && configurationNoticeLabel != null)
                {
                    configurationNoticeLabel.Visible = false;
                }
                if (mainTabs != null && ReferenceEquals(mainTabs.SelectedTab, fullLogsTab))
                {
                    RefreshFullLogViewer(null, false);
                }
            }
        }

        /// <summary>
        /// Reads the IIS "Web Service / Current Connections" total directly between snapshot
        /// refreshes and updates only the connections card's primary value. It runs only while the
        /// last snapshot claimed the worker was active.
        /// </summary>
        private void RefreshFastLiveCounters()
        {
            if (operationRunning || IsDisposed || Disposing || !IsHandleCreated || WindowState == FormWindowState.Minimized || !lastMetricsClaimedActive) return;
            // Backoff window: after a failed read, no new attempt is made until the retry time has
            // passed.
            if (DateTime.UtcNow < liveCounterRetryAfterUtc) return;
            try
            {
                if (liveConnectionsCounter == null)
                {
                    // The counter is created lazily as read-only (the true argument) and reused on
                    // later ticks until a failure or an inactive snapshot disposes it.
                    liveConnectionsCounter = new PerformanceCounter("Web Service", "Current Connections", "_Total", true);
                }
                // Negative readings are clamped to zero before formatting.
                double live = Math.Max(0D, liveConnectionsCounter.NextValue());
                connectionsCard.SetPrimaryValue(FormatNumber(live, "N0"));
            }
            catch
            {
                // Any failure, such as a missing counter category, drops the counter and delays
                // the next attempt by 10 seconds; a failure at time T means no retry before T + 10
                // s.
                DisposeFastLiveCounters();
                liveCounterRetryAfterUtc = DateTime.UtcNow.AddSeconds(10);
            }
        }

        /// <summary>
        /// Exceptions from Dispose are swallowed, and the field is nulled so the next
        /// RefreshFastLiveCounters call creates a new counter.
        /// </summary>
        private void DisposeFastLiveCounters()
        {
            if (liveConnectionsCounter != null)
            {
                try { liveConnectionsCounter.Dispose(); } catch { }
                liveConnectionsCounter = null;
            }
        }

        /// <summary>
        /// Returns null for a blank path, a missing file, a reparse point or any read or
        /// deserialize error; callers treat null as "no snapshot".
        /// </summary>
        private Dictionary<string, object> TryReadMetricsSnapshot(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;

                FileInfo info = new FileInfo(path);
                // A reparse point at the path, such as a symbolic link or junction, is refused, so
                // the read never follows a link to another location.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) return null;

                string text = ReadSharedText(path);
                return serializer.Deserialize<Dictionary<string, object>>(text);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds a finalized session's snapshot for display when nothing is live.
        /// ResolveSessionDirectory is given an empty dictionary, so it has no metrics to work from.
        /// Any failure, an active state, or a recorded SessionDirectory that does not resolve to
        /// the same directory returns null.
        /// </summary>
        private Dictionary<string, object> TryReadLatestFinalSessionMetrics()
        {
            try
            {
                string directory = ResolveSessionDirectory(new Dictionary<string, object>());
                if (string.IsNullOrWhiteSpace(directory)) return null;

                string path = Path.Combine(directory, "LIVE_METRICS.json");
                Dictionary<string, object> metrics = TryReadMetricsSnapshot(path);
                // A snapshot that still claims an active state is not shown as a completed
                // session.
                if (metrics == null || RuntimeRecoveryRules.ClaimsActive(GetString(metrics, "State", string.Empty)))
                    return null;

                string recordedSession = GetString(metrics, "SessionDirectory", string.Empty);
                string displaySession;
                // The recorded session path must resolve (compared case-insensitively) to the
                // directory the file was read from, so a snapshot that names some other session is
                // not displayed as this one.
                if (!TryResolveDisplaySessionPath(recordedSession, out displaySession) ||
                    !string.Equals(directory, displaySession, StringComparison.OrdinalIgnoreCase))
                    return null;

                return metrics;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The first line starting with "State:" decides the result; for example, "State: STARTING"
        /// returns true. A missing file, no State line or any exception returns false. Removing
        /// carriage returns lets both CRLF and LF files split into clean lines.
        /// </summary>
        private bool CurrentTaskStatusClaimsActive()
        {
            try
            {
                string path = Path.Combine(currentRoot, "TASK_STATUS.txt");
                if (!File.Exists(path)) return false;
                string text = ReadSharedText(path);
                foreach (string raw in text.Replace("\r", string.Empty).Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("State:", StringComparison.OrdinalIgnoreCase))
                    {
                        string state = line.Substring("State:".Length).Trim();
                        // STARTING is accepted here in addition to whatever
                        // RuntimeRecoveryRules.ClaimsActive recognizes.
                        return RuntimeRecoveryRules.ClaimsActive(state) || string.Equals(state, "STARTING", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Missing keys fall back to the defaults passed to GetString and GetDouble. The
        /// lastMetricsClaimedActive value recorded here decides how RefreshDashboard treats a later
        /// missing file and whether RefreshFastLiveCounters runs.
        /// </summary>
        private void ApplyMetrics(Dictionary<string, object> metrics)
        {
            string state = GetString(metrics, "State", "UNKNOWN");
            string lastUpdate = GetString(metrics, "LastUpdate", string.Empty);
            bool claimsActive = RuntimeRecoveryRules.ClaimsActive(state);
            lastMetricsClaimedActive = claimsActive;
            // An inactive snapshot releases the live counter, so the fast tick stops reading it.
            if (!claimsActive) DisposeFastLiveCounters();
            // A snapshot is stale only when it claims to be active and its LastUpdate heartbeat is
            // not fresh. The state and verdict text are then replaced, but nothing is done to the
            // worker.
            bool stale = claimsActive && !RuntimeRecoveryRules.IsHeartbeatFresh(lastUpdate, DateTimeOffset.Now);
            if (stale) state = "PROCESSING BACKLOG • TELEMETRY DELAYED";
            string verdict = GetString(metrics, "Verdict", "No verdict available");
            if (stale) verdict = "The last telemetry snapshot is delayed. A running worker is never force-terminated from heartbeat age alone; Stop & Finalize remains available.";
            double currentQueue = GetDouble(metrics, "CurrentQueue");
            double rejected = GetDouble(metrics, "RejectedRequestIncrease");
            double http5xx = GetDouble(metrics, "Http5xx");
            double criticalW3c = GetDouble(metrics, "CriticalW3CErrors");
            double peakQueueValue = GetDouble(metrics, "PeakQueue");
            double positiveQueueSamples = GetDouble(metrics, "QueuePositiveSamples");
            double measuredQueueSamples = GetDouble(metrics, "QueueSamples");
            // Queue severity is derived from current and peak queue and from positive versus
            // measured samples; the Transient and Critical levels drive colors and messages below.
            FinalSessionDisplayRules.QueueSeverityLevel queueSeverity =
                FinalSessionDisplayRules.GetQueueSeverity(currentQueue, peakQueueValue, positiveQueueSamples, measuredQueueSamples);
            bool transientQueue = queueSeverity == FinalSessionDisplayRules.QueueSeverityLevel.Transient;
            bool backlogCritical = queueSeverity == FinalSessionDisplayRules.QueueSeverityLevel.Critical;
            // When the rules do not rate the queue as critical, the worker's "CRITICAL" queue
            // verdict is replaced with the milder attention text.
            if (!backlogCritical && verdict.StartsWith("CRITICAL: A request queue appeared", StringComparison.OrdinalIgnoreCase))
                verdict = "ATTENTION: One request briefly entered the queue and cleared without a rejection or server error.";
            // A missing key defaults to true, which keeps the configuration notice hidden.
            bool configurationUnchanged = GetBoolean(metrics, "IISConfigurationUnchanged", true);
            // Ten or more 5xx responses count as exceeded. Nine 5xx responses do not set this
            // flag, though any 5xx still leads to caution when the session is not critical.
            bool acceptableServingLoadWasExceeded = http5xx >= 10D;
            bool critical = FinalSessionDisplayRules.IsCritical(state, verdict, rejected, queueSeverity,
                acceptableServingLoadWasExceeded, criticalW3c);
            // Caution applies only when the session is not critical. It is triggered by stale
            // telemetry, any 5xx, CPU at 90% or above, or disk latency at 50 ms or above.
            bool caution = !critical && (stale || http5xx > 0 || GetDouble(metrics, "SystemCpuPercent") >= 90D ||
                GetDouble(metrics, "DiskLatencyMs") >= 50D);
            bool running = claimsActive;
            startButton.Enabled = !running;
            stopButton.Enabled = running;
            durationCombo.Enabled = !running;
            packageButton.Enabled = !running;
            manageLogsButton.Enabled = true;
            // Stale requires claimsActive, so this is true exactly when the snapshot does not
            // claim to be active.
            bool historical = !running && !stale;
            statePill.Text = historical ?
                (critical ? "LAST COMPLETED SESSION • ATTENTION" : "LAST COMPLETED SESSION — NOT LIVE") : state;
            // Color precedence: stale gives amber, then critical gives red, caution gives amber,
            // running gives green, and everything else gives blue.
            statePill.BackColor = stale ? Theme.Amber : critical ? Theme.Red : caution ? Theme.Amber : running ? Theme.Green : Theme.Blue;
            if (configurationNoticeLabel != null)
            {
                configurationNoticeLabel.Visible = !configurationUnchanged;
            }
            string collectorState = GetString(metrics, "W3CCollectorState", "WAITING FOR COMPLETED IIS REQUESTS");
            double backlog = GetDouble(metrics, "W3CBacklogBytes");
            // The backlog segment is added only when the W3C backlog is above zero.
            healthLabel.Text = verdict + "  •  W3C: " + collectorState + (backlog > 0 ? "  •  Backlog " + FormatBytes(backlog) : string.Empty);
            healthLabel.ForeColor = critical ? Theme.Red : caution ? Theme.Amber : transientQueue ? Theme.AttentionGreen : Theme.Green;
            healthLabel.BackColor = critical ? Color.FromArgb(68, 20, 31) : caution ? Color.FromArgb(64, 46, 15) : transientQueue ? Color.FromArgb(16, 72, 50) : Color.FromArgb(11, 62, 54);
            // The first matching branch wins, in this order: W3C read or parse errors, rejected
            // requests or 10 or more 5xx, critical queue backlog, any 5xx, a transient queue, a
            // verdict starting with INCOMPLETE or CRITICAL, and otherwise healthy.
            if (statusHealthLabel != null)
            {
                string affectedSiteNames = GetAffectedErrorSites(metrics);
                if (criticalW3c > 0)
                {
                    statusHealthLabel.Text = "CRITICAL — Monitoring data may be incomplete because " + FormatNumber(criticalW3c, "N0") +
                        " real W3C read/parse error(s) occurred. Affected IIS Site Name(s): " + affectedSiteNames +
                        ". Action: review Errors and Warnings before trusting totals.";
                    statusHealthLabel.ForeColor = Theme.Red; statusHealthLabel.BackColor = Color.FromArgb(68, 20, 31);
                }
                else if (rejected > 0 || acceptableServingLoadWasExceeded)
                {
                    statusHealthLabel.Text = "CRITICAL — Selected-site health needs action. 5xx=" + FormatNumber(http5xx, "N0") +
                        ", current queue=" + FormatNumber(currentQueue, "N0") + ", peak queue=" + FormatNumber(peakQueueValue, "N0") +
                        ", rejected=" + FormatNumber(rejected, "N0") + ". Affected IIS Site Name(s): " + affectedSiteNames +
                        ". Action: open Errors Only and investigate repeated failures or capacity pressure.";
                    statusHealthLabel.ForeColor = Theme.Red; statusHealthLabel.BackColor = Color.FromArgb(68, 20, 31);
                }
                else if (backlogCritical)
                {
                    statusHealthLabel.Text = "CRITICAL — Significant request-queue pressure occurred during this session. Current queue=" + FormatNumber(currentQueue, "N0") +
                        ", peak queue=" + FormatNumber(peakQueueValue, "N0") + ", positive samples=" + FormatNumber(positiveQueueSamples, "N0") +
                        " of " + FormatNumber(measuredQueueSamples, "N0") + ", rejected=" + FormatNumber(rejected, "N0") +
                        ". Action: review capacity before relying on this traffic level.";
                    statusHealthLabel.ForeColor = Theme.Red; statusHealthLabel.BackColor = Color.FromArgb(68, 20, 31);
                }
                else if (http5xx > 0)
                {
                    statusHealthLabel.Text = "ATTENTION — " + FormatNumber(http5xx, "N0") +
                        " isolated server-side 5xx response(s) occurred on selected IIS Site Name(s): " + affectedSiteNames +
                        ". This does not by itself mean the website is down. Action: inspect the exact URL, substatus, Win32 status, and time in Errors Only.";
                    statusHealthLabel.ForeColor = Theme.Amber; statusHealthLabel.BackColor = Color.FromArgb(64, 46, 15);
                }
                else if (transientQueue)
                {
                    // This message text is fixed and does not include values from the snapshot.
                    statusHealthLabel.Text = "ATTENTION — One transient queued request was observed and immediately cleared. Peak queue=1, rejected=0. No queue failure, overflow, or failed response was observed.";
                    statusHealthLabel.ForeColor = Theme.AttentionGreen; statusHealthLabel.BackColor = Color.FromArgb(16, 72, 50);
                }
                else if (verdict.StartsWith("INCOMPLETE", StringComparison.OrdinalIgnoreCase) || verdict.StartsWith("CRITICAL", StringComparison.OrdinalIgnoreCase))
                {
                    statusHealthLabel.Text = verdict; statusHealthLabel.ForeColor = Theme.Red; statusHealthLabel.BackColor = Color.FromArgb(68, 20, 31);
                }
                else
                {
                    statusHealthLabel.Text = "HEALTHY — No selected-site server 5xx responses, request-queue growth, rejected requests, or lost IIS log data have been observed. See LAN & External for network capture coverage. Normal 2xx/3xx responses are safe; most isolated 4xx entries are client mistakes or internet probes.";
                    statusHealthLabel.ForeColor = Theme.Green; statusHealthLabel.BackColor = Color.FromArgb(11, 62, 54);
                }
            }
            double elapsed = GetDouble(metrics, "ElapsedSeconds");
            double remaining = GetDouble(metrics, "RemainingSeconds");
            // A running session shows elapsed and remaining time; a finished one shows only the
            // total elapsed duration.
            elapsedLabel.Text = running ? "Elapsed " + FormatDuration(elapsed) + "  •  Remaining " + FormatDuration(remaining) : "Finalized  •  Session duration " + FormatDuration(elapsed);
            // The historical prefix is written directly here. SetOverviewSessionScope adds or
            // removes that prefix only on the health and origin labels, not on this one.
            lastUpdateLabel.Text = (running ? string.Empty : "LAST COMPLETED SESSION — NOT LIVE  •  ") + "Computer " + GetString(metrics, "Computer", "") + "  •  Updated " + FormatTimestamp(lastUpdate);

            // Three cases for the connections note. When SampledPeakConnections is present, the
            // note is "Sampled peak N • not visitors" whatever the source. Otherwise, a source
            // containing REQUEST_ACTIVITY_LOWER_BOUND gives "Peak >=N • request-confirmed". In
            // every other case the note is "Peak N", with " • high-water recovered" when the
            // source contains HIGH_WATER.
            string peakSource = GetString(metrics, "ConnectionPeakSource", "SAMPLED_CURRENT_CONNECTIONS");
            string highWaterNote = peakSource.IndexOf("HIGH_WATER", StringComparison.OrdinalIgnoreCase) >= 0 ? " • high-water recovered" : string.Empty;
            bool hasSampledPeak = metrics.ContainsKey("SampledPeakConnections");
            string connectionsNote;
            if (hasSampledPeak)
                connectionsNote = "Sampled peak " + FormatNumber(GetDouble(metrics, "SampledPeakConnections"), "N0") +
                    " • not visitors";
            else if (peakSource.IndexOf("REQUEST_ACTIVITY_LOWER_BOUND", StringComparison.OrdinalIgnoreCase) >= 0)
                connectionsNote = "Peak >=" + FormatNumber(GetDouble(metrics, "PeakConnections"), "N0") +
                    " • request-confirmed";
            else
                connectionsNote = "Peak " + FormatNumber(GetDouble(metrics, "PeakConnections"), "N0") + highWaterNote +
                    " • not visitors";
            connectionsCard.SetValue(FormatNumber(GetDouble(metrics, "CurrentConnections"), "N0"), connectionsNote);
            rpsCard.SetValue(FormatNumber(GetDouble(metrics, "RequestsPerSecond"), "N2"), "Peak " + FormatNumber(GetDouble(metrics, "PeakRequestsPerSecond"), "N2"));
            queueCard.SetValue(FormatNumber(currentQueue, "N0"), "Peak " + FormatNumber(peakQueueValue, "N0"), backlogCritical ? Theme.Red : transientQueue ? Theme.AttentionGreen : Theme.Green);
            rejectedCard.SetValue(FormatNumber(rejected, "N0"), "Since monitoring began", rejected > 0 ? Theme.Red : Theme.Green);
            errorsCard.SetValue(FormatNumber(http5xx, "N0"), FormatNumber(GetDouble(metrics, "Http4xx"), "N0") + " handled 4xx", http5xx > 0 ? Theme.Red : Theme.Green);
            outboundCard.SetValue(FormatNumber(GetDouble(metrics, "PhysicalOutboundMbps"), "N2") + " Mbps", "Peak " + FormatNumber(GetDouble(metrics, "PeakPhysicalOutboundMbps"), "N2"));
            cpuCard.SetValue(FormatNumber(GetDouble(metrics, "SystemCpuPercent"), "N1") + "%", "Peak " + FormatNumber(GetDouble(metrics, "PeakSystemCpuPercent"), "N1") + "%", GetDouble(metrics, "SystemCpuPercent") >= 90D ? Theme.Amber : (Color?)null);
            // The snapshot stores megabytes while FormatBytes takes bytes; for example, 2048 MB
            // becomes 2147483648 bytes.
            memoryCard.SetValue(FormatBytes(GetDouble(metrics, "AvailableMemoryMB") * 1024D * 1024D), "Lowest " + FormatBytes(GetDouble(metrics, "MinimumAvailableMemoryMB") * 1024D * 1024D));
            object w3wpPrivateObj;
            object monitorWorkingSetObj;
            object combinedRamObj;
            // A key that is present with a null value counts as absent, so the card shows N/A or
            // "not recorded" for it.
            bool hasW3wp = metrics.TryGetValue("W3wpPrivateBytes", out w3wpPrivateObj) && w3wpPrivateObj != null;
            bool hasMonitorWorkingSet = metrics.TryGetValue("MonitorEngineWorkingSetBytes", out monitorWorkingSetObj) && monitorWorkingSetObj != null;
            bool hasCombinedRam = metrics.TryGetValue("CombinedIISAndMonitorRamBytes", out combinedRamObj) && combinedRamObj != null;
            string workerDetail = "IIS " + (hasW3wp ? FormatBytes(GetDouble(metrics, "W3wpPrivateBytes")) : "N/A")
                + " • Monitor " + (hasMonitorWorkingSet ? FormatBytes(GetDouble(metrics, "MonitorEngineWorkingSetBytes")) : "not recorded");
            // The combined IIS and monitor figure is preferred, then IIS private bytes alone, then
            // N/A. The card is tinted amber whenever the combined figure is missing.
            string workerValue = hasCombinedRam ? FormatBytes(GetDouble(metrics, "CombinedIISAndMonitorRamBytes"))
                : hasW3wp ? FormatBytes(GetDouble(metrics, "W3wpPrivateBytes")) : "N/A";
            workerCard.SetValue(workerValue, workerDetail, hasCombinedRam ? null : (Color?)Theme.Amber);
            double ownedBytes = GetDouble(metrics, "MonitorOwnedBytes");
            double ceilingBytes = GetDouble(metrics, "StorageCeilingBytes");
            // With a positive ceiling the detail is a percentage; for example, 250 MB owned of a
            // 1000 MB ceiling shows "25.0% of" followed by the formatted ceiling. Without a
            // ceiling, the fixed "1,000 MB ceiling" text is shown.
            storageCard.SetValue(FormatBytes(ownedBytes), ceilingBytes > 0 ? FormatNumber(ownedBytes / ceilingBytes * 100D, "N1") + "% of " + FormatBytes(ceilingBytes) + " ceiling" : "1,000 MB ceiling");
            originSummaryLabel.Text = "COMPLETED ORIGIN TRAFFIC  •  " + FormatNumber(GetDouble(metrics, "CompletedRequests"), "N0") + " requests  •  " +
                FormatBytes(GetDouble(metrics, "CompletedBytesSent")) + " sent  •  " + FormatBytes(GetDouble(metrics, "CompletedBytesReceived")) + " received  •  " +
                FormatNumber(GetDouble(metrics, "Http4xx"), "N0") + " handled 4xx  •  " + FormatNumber(GetDouble(metrics, "Http5xx"), "N0") + " server 5xx";
            originSummaryLabel.ForeColor = GetDouble(metrics, "Http5xx") > 0 ? Theme.Red : Theme.Ice;
            // The scope is applied after every label above has been set, so it can add or strip
            // the historical prefix on the final text.
            ApplyNetworkMetrics(metrics, running);
            SetOverviewSessionScope(running);
            // Charts are rebuilt from the CSV only when the snapshot timestamp changes, which
            // keeps the file re-read off every refresh tick. The timestamp is stored after the
            // rebuild, so a failed rebuild is tried again next time.
            if (!string.Equals(lastUpdate, lastMetricStamp, StringComparison.Ordinal))
            {
                RefreshChartsFromPerformanceCsv(metrics);
                lastMetricStamp = lastUpdate;
            }
        }

        /// <summary>
        /// Switches the KPI cards, chart titles and two summary labels between live and historical
        /// presentation. Null cards, charts passed as is, and null labels are handled without
        /// stopping the loop.
        /// </summary>
        private void SetOverviewSessionScope(bool isLive)
        {
            KpiCard[] cards = new KpiCard[] { connectionsCard, rpsCard, queueCard, rejectedCard, errorsCard, outboundCard, cpuCard, memoryCard, workerCard, storageCard };
            for (int i = 0; i < cards.Length; i++)
            {
                KpiCard card = cards[i];
                if (card != null) card.SetLiveState(isLive);
            }
            // Live titles describe a rolling 15-minute window; historical titles mark the data as
            // the last completed session.
            SetChartTitle(networkChart, isLive ? "PHYSICAL NETWORK — LAST 15 MINUTES" : "PHYSICAL NETWORK — LAST COMPLETED SESSION — NOT LIVE");
            SetChartTitle(loadChart, isLive ? "IIS REQUEST LOAD — LAST 15 MINUTES" : "IIS REQUEST LOAD — LAST COMPLETED SESSION — NOT LIVE");
            SetChartTitle(resourceChart, isLive ? "SERVER RESOURCES — LAST 15 MINUTES" : "SERVER RESOURCES — LAST COMPLETED SESSION — NOT LIVE");
            Label[] labels = new Label[] { healthLabel, originSummaryLabel };
            foreach (Label label in labels)
            {
                if (label == null) continue;
                // The prefix is stripped only when present and added only when absent, so repeated
                // calls do not stack it. For example, historical "X" becomes "LAST COMPLETED
                // SESSION — NOT LIVE  •  X", a second historical call leaves it unchanged, and a
                // live call restores "X".
                if (isLive && label.Text.StartsWith("LAST COMPLETED SESSION — NOT LIVE  •  ", StringComparison.Ordinal))
                {
                    label.Text = label.Text.Substring("LAST COMPLETED SESSION — NOT LIVE  •  ".Length);
                }
                else if (!isLive && !label.Text.StartsWith("LAST COMPLETED SESSION — NOT LIVE  •  ", StringComparison.Ordinal))
                {
                    label.Text = "LAST COMPLETED SESSION — NOT LIVE  •  " + label.Text;
                }
            }
        }
    }
}
