/*
 * Fills the monitor's table grids (sites, downloads, uploads, all content, request history, error
 * requests, HTTP statuses and classifications) from a metrics dictionary. RefreshTables tries
 * three sources in order. First comes a LIVE_TABLES.json snapshot from the session directory, used
 * only after its identity checks pass. Next come the live table rows carried in the metrics
 * themselves, and last the per-session CSV files on disk. Every method writes straight into the
 * form's shared grid fields, so a later fill replaces what an earlier one put into the same grid.
 * When no request rows appear, ApplyEmptyCollectorStatus overwrites status lines with a diagnosis
 * built from W3C collector counters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace CynoVan.IISMonitor
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Only the first title is changed. A null chart or a chart without titles is left as it is
        /// and raises no exception.
        /// </summary>
        private static void SetChartTitle(Chart chart, string text)
        {
            if (chart != null && chart.Titles.Count > 0)
            {
                chart.Titles[0].Text = text;
            }
        }

        // The writer process keeps its large atomic snapshot outside the GUI-refreshed
        // JSON lifecycle.  Prefer that snapshot, but never trust it unless LIVE_METRICS
        // still points at the exact same revision and session directory.
        private Dictionary<string, object> TryReadExternalLiveTables(Dictionary<string, object> metrics)
        {
            // A null result here makes RefreshTables fall through to the embedded live rows and
            // then to the CSV files.
            if (metrics == null)
            {
                return null;
            }

            // Four of these values are what the snapshot file must later agree with.
            // CompletedRequests is kept apart as the authoritative count, so it can be compared
            // with the count recorded for the snapshot.
            long recordedRevision = LiveTableBridge.GetLong(metrics, "LiveTablesRevision");
            long recordedCompleted = LiveTableBridge.GetLong(metrics, "LiveTablesCompletedRequests");
            long authoritativeCompleted = LiveTableBridge.GetLong(metrics, "CompletedRequests");
            string recordedJson = GetString(metrics, "LiveTablesJson", string.Empty);
            string recordedSessionRaw = GetString(metrics, "SessionDirectory", string.Empty);
            // A non-positive revision, a negative recorded count or a blank JSON path or session
            // directory means no usable snapshot was recorded. The method then rejects the
            // snapshot before touching the disk.
            if (recordedRevision <= 0 || recordedCompleted < 0 || string.IsNullOrWhiteSpace(recordedJson) || string.IsNullOrWhiteSpace(recordedSessionRaw))
            {
                return null;
            }

            // LiveTableBridge decides, from the State text and the recorded and authoritative
            // completed counts, whether a snapshot may be shown. Any false answer rejects it
            // before any path work.
            if (!LiveTableBridge.CanUseExternalSnapshotForState(GetString(metrics, "State", string.Empty), recordedCompleted, authoritativeCompleted))
            {
                return null;
            }

            string recordedSessionDir;
            // The raw session value must resolve to a display path. The resolved form is reused
            // below for the path comparison and the returned SessionDirectory.
            if (!TryResolveDisplaySessionPath(recordedSessionRaw, out recordedSessionDir))
            {
                return null;
            }

            string liveJsonPath;
            string expectedLiveJsonPath;
            try
            {
                // Whitespace and surrounding double quotes are stripped before normalising, so a
                // quoted recorded path still compares equal. The case-insensitive comparison only
                // accepts a file named LIVE_TABLES.json directly inside the recorded session
                // directory.
                liveJsonPath = System.IO.Path.GetFullPath(recordedJson.Trim().Trim('"'));
                expectedLiveJsonPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(recordedSessionDir, "LIVE_TABLES.json"));
                if (!string.Equals(liveJsonPath, expectedLiveJsonPath, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            catch
            {
                // GetFullPath throws on malformed or unsupported paths. Any such exception counts
                // as no snapshot rather than stopping the refresh.
                return null;
            }

            // The source marker must match exactly (ordinal), and all five table keys must be
            // present even if their lists are empty. A file missing any one of them is rejected
            // whole, never partly used.
            Dictionary<string, object> externalSnapshot = TryReadMetricsSnapshot(liveJsonPath);
            if (
                externalSnapshot == null ||
                !string.Equals(GetString(externalSnapshot, "LiveTableSource", string.Empty), "ATOMIC_SESSION_LIVE_TABLES_JSON", StringComparison.Ordinal) ||
                !externalSnapshot.ContainsKey("LiveSites") ||
                !externalSnapshot.ContainsKey("LiveFiles") ||
                !externalSnapshot.ContainsKey("LiveRequestHistory") ||
                !externalSnapshot.ContainsKey("LiveStatuses") ||
                !externalSnapshot.ContainsKey("LiveClassifications"))
            {
                return null;
            }

            // A second identity check from inside the file: its own session directory, revision
            // and completed count must equal what the metrics recorded. For example, if the
            // metrics record revision 12 with 500 completed and the file says revision 13 or 501
            // completed, the file is discarded as newer or foreign.
            string externalSessionRaw = GetString(externalSnapshot, "SessionDirectory", string.Empty);
            string externalSessionDir;
            if (
                !TryResolveDisplaySessionPath(externalSessionRaw, out externalSessionDir) ||
                !string.Equals(recordedSessionDir, externalSessionDir, StringComparison.OrdinalIgnoreCase) ||
                LiveTableBridge.GetLong(externalSnapshot, "LiveTablesRevision") != recordedRevision ||
                LiveTableBridge.GetLong(externalSnapshot, "CompletedRequests") != recordedCompleted)
            {
                return null;
            }

            // Preserve the canonical (potentially degraded) metric event while adding
            // the authoritative table hierarchy and exact reconciliation counters.
            externalSnapshot["SessionDirectory"] = recordedSessionDir;
            externalSnapshot["CompletedRequests"] = recordedCompleted;
            externalSnapshot["CompletedRequestsCsv"] = GetString(metrics, "CompletedRequestsCsv", string.Empty);
            externalSnapshot["W3CCollectorState"] = GetString(metrics, "W3CCollectorState", string.Empty);
            // State and the CSV path come from the metrics rather than the file, so the status
            // logic that follows sees the writer's current state and not the one at snapshot time.
            externalSnapshot["State"] = GetString(metrics, "State", string.Empty);
            return externalSnapshot;
        }

        /// <summary>
        /// Returns true when either live source filled the grids, or when the CSV fallback ran and
        /// the metrics never announced a live snapshot (revision ≤ 0 or no JSON path). It returns
        /// false when no session path resolves, or when a snapshot was announced but could not be
        /// used, even though CSV data may now be on screen.
        /// </summary>
        private bool RefreshTables(Dictionary<string, object> metrics)
        {
            // A rejected snapshot comes back null, and TryFillTablesFromLiveMetrics returns false
            // for null at once, so the embedded metrics are tried next.
            Dictionary<string, object> externalTables = TryReadExternalLiveTables(metrics);
            if (TryFillTablesFromLiveMetrics(externalTables))
            {
                return true;
            }

            if (TryFillTablesFromLiveMetrics(metrics))
            {
                return true;
            }

            string sessionDir = ResolveSessionDirectory(metrics);
            if (string.IsNullOrWhiteSpace(sessionDir))
            {
                // Every grid gets the same amber waiting status, and no grid contents are touched.
                SetAllGridStatus("WAITING FOR ACTIVE SESSION PATH", Theme.Amber);
                return false;
            }

            // Each table path comes from its own metrics key, with a fixed file name under the
            // session directory as the fallback.
            string sitePath = ResolveCsvPath(metrics, "WebsiteTotalsCsv", sessionDir, "WEBSITE_TOTALS.csv");
            string filePath = ResolveCsvPath(metrics, "FileTotalsCsv", sessionDir, "FILE_URL_TOTALS.csv");
            string requestPath = ResolveCsvPath(metrics, "CompletedRequestsCsv", sessionDir, "COMPLETED_REQUESTS.csv");
            string statusPath = ResolveCsvPath(metrics, "StatusTotalsCsv", sessionDir, "HTTP_STATUS_TOTALS.csv");
            string classificationPath = ResolveCsvPath(metrics, "ClassificationTotalsCsv", sessionDir, "REQUEST_CLASSIFICATION_TOTALS.csv");

            // Each call returns the number of rows it placed in the grid. Statuses are capped at
            // 1024 rows and classifications at 128, while sites and history use the shared limit
            // constants. Only the history call sets the two trailing flags.
            int sitesShown = FillGridFromCsv(sitesGrid, sitePath, LiveAggregateDisplayRowLimit, false, false);
            int contentRows = FillContentGridsFromAggregateCsv(filePath);
            int statusesShown = FillGridFromCsv(statusGrid, statusPath, 1024, false, false);
            int classesShown = FillGridFromCsv(classificationGrid, classificationPath, 128, false, false);
            int historyShown = FillGridFromCsv(recentGrid, requestPath, RequestHistoryDisplayRowLimit, true, true);

            // Aggregate grids that came out empty are rebuilt from completed requests, but only
            // when there are history rows to rebuild from. For example, sites 4, content 0,
            // statuses 3 and classes 0 pass the flags false, true, false, true.
            if (historyShown > 0 && (sitesShown == 0 || contentRows == 0 || statusesShown == 0 || classesShown == 0))
            {
                FillMissingAggregatesFromCompletedRequests(requestPath,
                    sitesShown == 0, contentRows == 0, statusesShown == 0, classesShown == 0);
            }

            if (historyShown == 0)
            {
                // Grids whose aggregate CSV gave rows keep their own status. The history and error
                // grids always get the collector diagnosis.
                ApplyEmptyCollectorStatus(metrics, sitesShown, contentRows, statusesShown, classesShown);
            }

            return LiveTableBridge.GetLong(metrics, "LiveTablesRevision") <= 0 ||
                   string.IsNullOrWhiteSpace(GetString(metrics, "LiveTablesJson", string.Empty));
        }

        /// <summary>
        /// Only the presence of LiveTableSource is checked here; its value is not compared, unlike
        /// the external snapshot path. Once the key exists the method fills every grid and returns
        /// true, even when all row lists are empty.
        /// </summary>
        private bool TryFillTablesFromLiveMetrics(Dictionary<string, object> metrics)
        {
            if (metrics == null || !metrics.ContainsKey("LiveTableSource"))
            {
                return false;
            }

            // All five lists are fetched up front. liveFiles feeds the three content grids, and
            // liveRequests feeds both the history and error grids.
            List<Dictionary<string, object>> liveSites = LiveTableBridge.GetRows(metrics, "LiveSites");
            List<Dictionary<string, object>> liveFiles = LiveTableBridge.GetRows(metrics, "LiveFiles");
            List<Dictionary<string, object>> liveRequests = LiveTableBridge.GetRows(metrics, "LiveRequestHistory");
            List<Dictionary<string, object>> liveStatuses = LiveTableBridge.GetRows(metrics, "LiveStatuses");
            List<Dictionary<string, object>> liveClassifications = LiveTableBridge.GetRows(metrics, "LiveClassifications");

            // Total Origin Traffic is sent plus received bytes in a checked context. For example,
            // 1,200 sent and 300 received shows 1,500, while a sum past long.MaxValue throws
            // OverflowException, which this method does not catch. Rows are sorted by Sent From
            // Server, largest first.
            FillGridFromValues(sitesGrid, new[]
            {
                Column("IIS Site Name", GridValueKind.Text, 235, true),
                Column("Sent From Server", GridValueKind.Bytes, 135),
                Column("Received by Server", GridValueKind.Bytes, 145),
                Column("Total Origin Traffic", GridValueKind.Bytes, 145),
                Column("Requests", GridValueKind.Integer, 85),
                Column("4xx", GridValueKind.Integer, 60),
                Column("5xx", GridValueKind.Integer, 60),
                Column("Avg Duration", GridValueKind.Duration, 110),
                Column("Last Access", GridValueKind.Timestamp, 175)
            }, liveSites.Select(row => new object[]
            {
                FriendlyLoggedValue(LiveTableBridge.GetString(row, "SiteName", "UNKNOWN SITE")),
                LiveTableBridge.GetLong(row, "BytesSent"),
                LiveTableBridge.GetLong(row, "BytesReceived"),
                checked(LiveTableBridge.GetLong(row, "BytesSent") + LiveTableBridge.GetLong(row, "BytesReceived")),
                LiveTableBridge.GetLong(row, "Requests"),
                LiveTableBridge.GetLong(row, "Errors4xx"),
                LiveTableBridge.GetLong(row, "Errors5xx"),
                LiveTableBridge.GetNullableDouble(row, "AverageTimeMs"),
                ParseTimestampValue(LiveTableBridge.GetString(row, "LastAccess", string.Empty))
            }), "Sent From Server", ListSortDirection.Descending);

            // Only rows with at least one download request appear, so an upload-only URL never
            // shows here. This is a lazy query; the later Count() and Any() calls rerun the filter
            // over liveFiles.
            IEnumerable<Dictionary<string, object>> downloadedFiles = liveFiles.Where(row => LiveTableBridge.GetLong(row, "DownloadRequests") > 0);
            FillGridFromValues(filesGrid, new[]
            {
                Column("File / URL", GridValueKind.Text, 380, true),
                Column("Type", GridValueKind.Text, 105),
                Column("Downloads", GridValueKind.Integer, 90),
                Column("Sent From Server", GridValueKind.Bytes, 135),
                Column("Average / Download", GridValueKind.Bytes, 135),
                Column("File Size on Disk", GridValueKind.OptionalBytes, 125),
                Column("IIS Site Name", GridValueKind.Text, 210),
                Column("Errors", GridValueKind.Integer, 65),
                Column("Last Status", GridValueKind.Text, 125),
                Column("Last Download", GridValueKind.Timestamp, 175)
            }, downloadedFiles.Select(row => new object[]
            {
                FriendlyLoggedValue(LiveTableBridge.GetString(row, "UriStem", "/")),
                DescribeContentType(LiveTableBridge.GetString(row, "UriStem", "/")),
                LiveTableBridge.GetLong(row, "DownloadRequests"),
                LiveTableBridge.GetLong(row, "DownloadBytesSent"),
                AverageBytesValue(LiveTableBridge.GetLong(row, "DownloadBytesSent"), LiveTableBridge.GetLong(row, "DownloadRequests")),
                OptionalPositiveLong(LiveTableBridge.GetLong(row, "PhysicalFileSizeBytes")),
                FriendlyLoggedValue(LiveTableBridge.GetString(row, "SiteName", "UNKNOWN SITE")),
                LiveTableBridge.GetLong(row, "Errors"),
                FormatHttpStatus(LiveTableBridge.GetString(row, "LastDownloadStatus", "")),
                ParseTimestampValue(LiveTableBridge.GetString(row, "LastDownloadAccess", string.Empty))
            }), "Sent From Server", ListSortDirection.Descending);

            // Mirrors the downloads grid for upload counters. It is filtered on UploadRequests > 0
            // and sorted by bytes received.
            IEnumerable<Dictionary<string, object>> uploadedFiles = liveFiles.Where(row => LiveTableBridge.GetLong(row, "UploadRequests") > 0);
            FillGridFromValues(uploadsGrid, new[]
            {
                Column("File / URL", GridValueKind.Text, 410, true),
                Column("Type", GridValueKind.Text, 105),
                Column("Uploads", GridValueKind.Integer, 85),
                Column("Received by Server", GridValueKind.Bytes, 145),
                Column("Average / Upload", GridValueKind.Bytes, 130),
                Column("IIS Site Name", GridValueKind.Text, 220),
                Column("Errors", GridValueKind.Integer, 65),
                Column("Last Status", GridValueKind.Text, 125),
                Column("Last Upload", GridValueKind.Timestamp, 175)
            }, uploadedFiles.Select(row => new object[]
            {
                FriendlyLoggedValue(LiveTableBridge.GetString(row, "UriStem", "/")),
                DescribeContentType(LiveTableBridge.GetString(row, "UriStem", "/")),
                LiveTableBridge.GetLong(row, "UploadRequests"),
                LiveTableBridge.GetLong(row, "UploadBytesReceived"),
                AverageBytesValue(LiveTableBridge.GetLong(row, "UploadBytesReceived"), LiveTableBridge.GetLong(row, "UploadRequests")),
                FriendlyLoggedValue(LiveTableBridge.GetString(row, "SiteName", "UNKNOWN SITE")),
                LiveTableBridge.GetLong(row, "Errors"),
                FormatHttpStatus(LiveTableBridge.GetString(row, "LastUploadStatus", "")),
                ParseTimestampValue(LiveTableBridge.GetString(row, "LastUploadAccess", string.Empty))
            }), "Received by Server", ListSortDirection.Descending);

            // Every file row appears here regardless of direction. The Activity text is built from
            // six per-type request counters, and rows are sorted by combined traffic.
            FillGridFromValues(allContentGrid, new[]
            {
                Column("File / URL", GridValueKind.Text, 355, true),
                Column("Type", GridValueKind.Text, 105),
                Column("Activity", GridValueKind.Operation, 165),
                Column("Total Origin Traffic", GridValueKind.Bytes, 145),
                Column("Sent From Server", GridValueKind.Bytes, 130),
                Column("Received by Server", GridValueKind.Bytes, 140),
                Column("Requests", GridValueKind.Integer, 80),
                Column("IIS Site Name", GridValueKind.Text, 205),
                Column("Errors", GridValueKind.Integer, 65),
                Column("Last Activity", GridValueKind.Timestamp, 175)
            }, liveFiles.Select(row => new object[]
            {
                FriendlyLoggedValue(LiveTableBridge.GetString(row, "UriStem", "/")),
                DescribeContentType(LiveTableBridge.GetString(row, "UriStem", "/")),
                TransferSemantics.DescribeAggregate(
                    LiveTableBridge.GetLong(row, "DownloadRequests"),
                    LiveTableBridge.GetLong(row, "UploadRequests"),
                    LiveTableBridge.GetLong(row, "SubmissionRequests"),
                    LiveTableBridge.GetLong(row, "MetadataRequests"),
                    LiveTableBridge.GetLong(row, "ActionRequests"),
                    LiveTableBridge.GetLong(row, "CacheValidationRequests")),
                checked(LiveTableBridge.GetLong(row, "BytesSent") + LiveTableBridge.GetLong(row, "BytesReceived")),
                LiveTableBridge.GetLong(row, "BytesSent"),
                LiveTableBridge.GetLong(row, "BytesReceived"),
                LiveTableBridge.GetLong(row, "Requests"),
                FriendlyLoggedValue(LiveTableBridge.GetString(row, "SiteName", "UNKNOWN SITE")),
                LiveTableBridge.GetLong(row, "Errors"),
                ParseTimestampValue(LiveTableBridge.GetString(row, "LastAccess", string.Empty))
            }), "Total Origin Traffic", ListSortDirection.Descending);

            // One column set and one projection serve both the history and error grids, so the two
            // always share layout and value shapes.
            GridColumnSpec[] requestColumns = new[]
            {
                Column("Time", GridValueKind.Timestamp, 175),
                Column("Activity", GridValueKind.Operation, 170),
                Column("Status", GridValueKind.Text, 140),
                Column("Method", GridValueKind.Text, 80),
                Column("File / URL", GridValueKind.Text, 360, true),
                Column("Sent From Server", GridValueKind.Bytes, 130),
                Column("Received by Server", GridValueKind.Bytes, 140),
                Column("IIS Site Name", GridValueKind.Text, 145),
                Column("Client", GridValueKind.Text, 150),
                Column("Duration", GridValueKind.Duration, 100)
            };
            // Sent bytes come from the row's "Bytes" key and received bytes from "BytesReceived".
            // Duration stays a nullable double, so a missing time is shown as no value rather than
            // zero.
            Func<Dictionary<string, object>, object[]> requestProjection = row => new object[]
            {
                ParseTimestampValue(LiveTableBridge.GetString(row, "Time", string.Empty)),
                TransferSemantics.DescribeRequest(LiveTableBridge.GetString(row, "Method", ""), LiveTableBridge.GetString(row, "Status", "")),
                FormatHttpStatus(LiveTableBridge.GetString(row, "Status", "")),
                LiveTableBridge.GetString(row, "Method", ""),
                FriendlyLoggedValue(LiveTableBridge.GetString(row, "Uri", "/")),
                LiveTableBridge.GetLong(row, "Bytes"),
                LiveTableBridge.GetLong(row, "BytesReceived"),
                FriendlyLoggedValue(LiveTableBridge.GetString(row, "Site", "UNKNOWN SITE")),
                FriendlyLoggedValue(LiveTableBridge.GetString(row, "Client", "")),
                LiveTableBridge.GetNullableDouble(row, "TimeMs")
            };
            FillGridFromValues(recentGrid, requestColumns, liveRequests.Select(requestProjection), "Time", ListSortDirection.Descending);

            // Errors are picked by IsHttpError on the raw status string. ToList fixes the subset,
            // so its Count below does not re-filter.
            List<Dictionary<string, object>> liveErrorRequests = liveRequests.Where(row => IsHttpError(LiveTableBridge.GetString(row, "Status", ""))).ToList();
            FillGridFromValues(errorRequestsGrid, requestColumns, liveErrorRequests.Select(requestProjection), "Time", ListSortDirection.Descending);

            // The CSV tail is read only while the Requests tab is selected and a session path
            // exists. Whenever the file exists and reads without error, it refills the same two
            // request grids just filled from live rows.
            string sessionDir = ResolveSessionDirectory(metrics);
            int diskHistoryRows = 0;
            int diskErrorRows = 0;
            if (mainTabs != null && mainTabs.SelectedTab == requestsTab && !string.IsNullOrWhiteSpace(sessionDir))
            {
                string historyPath = ResolveCsvPath(metrics, "CompletedRequestsCsv", sessionDir, "COMPLETED_REQUESTS.csv");
                diskHistoryRows = FillRequestHistoryFromCsv(historyPath, out diskErrorRows);
            }

            // The status code is parsed to an integer so the column sorts numerically. A missing
            // code defaults to "0" for sorting but to "UNKNOWN" for the descriptive columns.
            FillGridFromValues(statusGrid, new[]
            {
                Column("HTTP Status", GridValueKind.Integer, 105),
                Column("Meaning", GridValueKind.Text, 210),
                Column("Normally Safe?", GridValueKind.Text, 105),
                Column("Affected IIS Site Name(s)", GridValueKind.Text, 210),
                Column("Requests", GridValueKind.Integer, 90),
                Column("Recommended Action", GridValueKind.Text, 300, true)
            }, liveStatuses.Select(row => new object[]
            {
                ParseIntegerValue(LiveTableBridge.GetString(row, "HttpStatus", "0")),
                DescribeHttpStatus(LiveTableBridge.GetString(row, "HttpStatus", "UNKNOWN")),
                DescribeHttpStatusSafety(LiveTableBridge.GetString(row, "HttpStatus", "UNKNOWN")),
                FriendlyLoggedValue(LiveTableBridge.GetString(row, "AffectedSites", "Selected sites")),
                LiveTableBridge.GetLong(row, "Requests"),
                DescribeHttpStatusAction(LiveTableBridge.GetString(row, "HttpStatus", "UNKNOWN"))
            }), "Requests", ListSortDirection.Descending);

            FillGridFromValues(classificationGrid, new[]
            {
                Column("Classification", GridValueKind.Text, 300, true),
                Column("Requests", GridValueKind.Integer, 110)
            }, liveClassifications.Select(row => new object[]
            {
                FriendlyClassification(LiveTableBridge.GetString(row, "Classification", "STANDARD_OR_UNCLASSIFIED")),
                LiveTableBridge.GetLong(row, "Requests")
            }), "Requests", ListSortDirection.Descending);

            // The authoritative count is clamped at zero before a checked cast. A negative metric
            // therefore shows as 0, while a value beyond long range throws OverflowException.
            long authoritativeCompleted = checked((long)Math.Max(0.0, GetDouble(metrics, "CompletedRequests")));
            string aggregateCoverage = authoritativeCompleted.ToString("N0", CultureInfo.CurrentCulture) + " REQUESTS • SESSION TOTALS • LIVE TABLE SNAPSHOT";
            // Aggregate grids turn green when they have rows and muted when empty, and each shares
            // the same session-total suffix.
            SetGridStatus(sitesGrid, liveSites.Count.ToString("N0", CultureInfo.CurrentCulture) + " SITES • " + aggregateCoverage, liveSites.Count > 0 ? Theme.Green : Theme.Muted);
            // Count() and Any() each re-enumerate the lazy download filter, and the uploads line
            // below does the same.
            SetGridStatus(filesGrid, downloadedFiles.Count().ToString("N0", CultureInfo.CurrentCulture) + " DOWNLOADED FILES / URLS • NUMERIC BANDWIDTH ORDER", downloadedFiles.Any() ? Theme.Green : Theme.Muted);
            SetGridStatus(uploadsGrid, uploadedFiles.Count().ToString("N0", CultureInfo.CurrentCulture) + " UPLOADED FILES / URLS • NUMERIC BANDWIDTH ORDER", uploadedFiles.Any() ? Theme.Green : Theme.Muted);
            SetGridStatus(allContentGrid, liveFiles.Count.ToString("N0", CultureInfo.CurrentCulture) + " FILES / URLS • ALL ORIGIN ACTIVITY", liveFiles.Count > 0 ? Theme.Green : Theme.Muted);
            // Counts from the disk read take over from the live counts only when the disk read
            // returned rows. diskErrorRows holds the error count from the out parameter.
            int boundedHistoryRows = diskHistoryRows > 0 ? diskHistoryRows : liveRequests.Count;
            int boundedErrorRows = diskHistoryRows > 0 ? diskErrorRows : liveErrorRequests.Count;
            // With disk rows, history is complete when the disk row count reaches the
            // authoritative count. For example, 500 of 500 is complete (green), and 500 of 800
            // gives "500 OF 800 SHOWN" in amber. Without disk rows the LiveRequestHistoryComplete
            // flag decides, defaulting to whether the live rows cover the count.
            bool historyComplete = diskHistoryRows > 0
                ? authoritativeCompleted <= diskHistoryRows
                : GetBoolean(metrics, "LiveRequestHistoryComplete", liveRequests.Count >= authoritativeCompleted);
            string historyCoverage = historyComplete
                ? boundedHistoryRows.ToString("N0", CultureInfo.CurrentCulture) + " REQUESTS • COMPLETE SESSION HISTORY • LIVE TABLE SNAPSHOT"
                : boundedHistoryRows.ToString("N0", CultureInfo.CurrentCulture) + " OF " + authoritativeCompleted.ToString("N0", CultureInfo.CurrentCulture) + " SHOWN • DURABLE CSV RETAINS AVAILABLE DETAIL • AGGREGATES HOLD EXACT TOTALS";
            SetGridStatus(recentGrid, historyCoverage, historyComplete ? Theme.Green : Theme.Amber);
            // The colours here are the reverse of the other grids: amber when any error rows are
            // shown, green when there are none.
            SetGridStatus(errorRequestsGrid, boundedErrorRows.ToString("N0", CultureInfo.CurrentCulture) + " HTTP ERROR DETAILS SHOWN FROM BOUNDED WINDOW • STATUS TOTALS REMAIN CUMULATIVE", boundedErrorRows > 0 ? Theme.Amber : Theme.Green);
            SetGridStatus(statusGrid, liveStatuses.Count.ToString("N0", CultureInfo.CurrentCulture) + " STATUSES • " + aggregateCoverage, liveStatuses.Count > 0 ? Theme.Green : Theme.Muted);
            SetGridStatus(classificationGrid, liveClassifications.Count.ToString("N0", CultureInfo.CurrentCulture) + " CLASSES • " + aggregateCoverage, liveClassifications.Count > 0 ? Theme.Green : Theme.Muted);

            // Runs only when neither the live window nor the disk history showed a request row.
            // The aggregate row counts are passed on, so grids that already show rows keep their
            // status text.
            if (liveRequests.Count == 0 && diskHistoryRows == 0)
            {
                ApplyEmptyCollectorStatus(metrics, liveSites.Count, liveFiles.Count, liveStatuses.Count, liveClassifications.Count);
            }

            // Always true here; an empty snapshot still counts as a successful fill.
            return true;
        }

        /// <summary>
        /// Builds a name-to-position index from the header, then reads at most
        /// RequestHistoryDisplayRowLimit lines from the end of the file and fills both request
        /// grids. It returns the row count and reports the error count through the out parameter. A
        /// missing file or any exception returns 0 with errorCount 0.
        /// </summary>
        private int FillRequestHistoryFromCsv(string path, out int errorCount)
        {
            // Set first so the out parameter is assigned on every return path, including the early
            // exit and the catch.
            errorCount = 0;
            if (!File.Exists(path))
            {
                return 0;
            }

            try
            {
                string header = ReadFirstLine(path);
                List<string> columns = ParseCsvLine(header);
                Dictionary<string, int> index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < columns.Count; i++)
                {
                    // The lookup is case-insensitive. If a header name repeats, the later column
                    // position wins.
                    index[columns[i]] = i;
                }

                List<object[]> recentRows = new List<object[]>();
                List<object[]> errorRows = new List<object[]>();
                // When the file is shorter than the tail limit, the header itself can be among the
                // lines, so it is skipped by exact comparison after stripping a leading byte-order
                // mark. Blank lines are skipped too.
                foreach (string line in ReadTailLines(path, RequestHistoryDisplayRowLimit))
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    if (string.Equals(line.TrimStart('\uFEFF'), header, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Fields are read by header name rather than position, so the CSV can reorder
                    // columns without breaking the grid.
                    List<string> r = ParseCsvLine(line);
                    string status = CsvField(r, index, "HttpStatus", string.Empty);
                    string requestMethod = CsvField(r, index, "Method", string.Empty);
                    // The value order matches requestColumns below. OriginalClientIP is read with
                    // SocketClientIP as its default. Unlike the live projection, URI, site and
                    // client go in unfiltered by FriendlyLoggedValue, and duration is read with
                    // CsvLong.
                    object[] values = new object[]
                    {
                        ParseTimestampValue(CsvField(r, index, "TimestampLocal", string.Empty)),
                        TransferSemantics.DescribeRequest(requestMethod, status),
                        FormatHttpStatus(status),
                        requestMethod,
                        CsvField(r, index, "UriStem", "/"),
                        CsvLong(r, index, "BytesSent"),
                        CsvLong(r, index, "BytesReceived"),
                        CsvField(r, index, "SiteName", "UNKNOWN SITE"),
                        CsvField(r, index, "OriginalClientIP", CsvField(r, index, "SocketClientIP", string.Empty)),
                        CsvLong(r, index, "TimeTakenMs")
                    };
                    recentRows.Add(values);
                    // The same array instance goes into both lists, so an error row appears
                    // identically in both grids.
                    if (IsHttpError(status))
                    {
                        errorRows.Add(values);
                    }
                }

                // Same layout as the live request columns except the site column is 150 wide
                // instead of 145.
                GridColumnSpec[] requestColumns = new GridColumnSpec[]
                {
                    Column("Time", GridValueKind.Timestamp, 175),
                    Column("Activity", GridValueKind.Operation, 170),
                    Column("Status", GridValueKind.Text, 140),
                    Column("Method", GridValueKind.Text, 80),
                    Column("File / URL", GridValueKind.Text, 360, true),
                    Column("Sent From Server", GridValueKind.Bytes, 130),
                    Column("Received by Server", GridValueKind.Bytes, 140),
                    Column("IIS Site Name", GridValueKind.Text, 150),
                    Column("Client", GridValueKind.Text, 150),
                    Column("Duration", GridValueKind.Duration, 100)
                };

                FillGridFromValues(recentGrid, requestColumns, recentRows, "Time", ListSortDirection.Descending);
                FillGridFromValues(errorRequestsGrid, requestColumns, errorRows, "Time", ListSortDirection.Descending);
                // Only reached once both grids are filled. An exception earlier leaves errorCount
                // at 0.
                errorCount = errorRows.Count;
                return recentRows.Count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Chooses one diagnosis from the W3C collector counters by taking the first matching case
        /// in the order below. It then writes that message to the request grids and to each
        /// aggregate grid whose passed row count is zero.
        /// </summary>
        private void ApplyEmptyCollectorStatus(
            Dictionary<string, object> metrics,
            int siteRows,
            int fileRows,
            int statusRows,
            int classificationRows)
        {
            double filesTracked = GetDouble(metrics, "W3CLogFilesTracked");
            double bytesRead = GetDouble(metrics, "W3CBytesRead");
            double dataLines = GetDouble(metrics, "W3CDataLinesSeen");
            double recordsAccepted = GetDouble(metrics, "W3CRecordsAccepted");
            double criticalErrors = GetDouble(metrics, "CriticalW3CErrors");

            string message;
            Color messageColor;
            // Accepted records are checked first, so accepted rows with no table rows are reported
            // as a payload problem even when parse errors also exist.
            if (recordsAccepted > 0)
            {
                message = "LIVE TABLE PAYLOAD ERROR • " + recordsAccepted.ToString("N0", CultureInfo.CurrentCulture) + " REQUESTS CAPTURED";
                messageColor = Theme.Red;
            }
            else if (criticalErrors > 0 && dataLines > 0)
            {
                message = "W3C PARSE ERROR • OPEN ERRORS_COMPACT.TXT";
                messageColor = Theme.Red;
            }
            else if (filesTracked <= 0.0)
            {
                message = "NO IIS W3C LOG FILES DISCOVERED";
                messageColor = Theme.Red;
            }
            else if (bytesRead > 0.0 || dataLines > 0.0)
            {
                message = "W3C DATA SEEN • WAITING FOR ACCEPTED ROW";
                messageColor = Theme.Amber;
            }
            else
            {
                // For example, 2 tracked files with no bytes or lines read gives "WAITING FOR IIS
                // LOG FLUSH • 2 LOGS TRACKED".
                message = "WAITING FOR IIS LOG FLUSH • " + filesTracked.ToString("N0", CultureInfo.CurrentCulture) + " LOGS TRACKED";
                messageColor = Theme.Amber;
            }

            // Aggregate grids are overwritten only when their count is zero, and one zero file
            // count covers all three content grids. The history and error grids are always
            // overwritten, since callers invoke this only when no request rows were shown.
            if (siteRows == 0)
            {
                SetGridStatus(sitesGrid, message, messageColor);
            }
            if (fileRows == 0)
            {
                SetGridStatus(filesGrid, message, messageColor);
                SetGridStatus(uploadsGrid, message, messageColor);
                SetGridStatus(allContentGrid, message, messageColor);
            }
            SetGridStatus(recentGrid, message, messageColor);
            SetGridStatus(errorRequestsGrid, message, messageColor);
            if (statusRows == 0)
            {
                SetGridStatus(statusGrid, message, messageColor);
            }
            if (classificationRows == 0)
            {
                SetGridStatus(classificationGrid, message, messageColor);
            }
        }
    }
}
