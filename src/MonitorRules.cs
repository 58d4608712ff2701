/*
 * Holds the decision rules of an IIS monitoring tool as small static helpers. A preflight checks
 * each selected site's W3C logging setup. Recovery rules classify the engine's Scheduled Task and
 * its published state as active, orphaned or installable. Further rules decide how a finished
 * session's snapshot and queue history are shown, and helpers read rows and values out of
 * deserialized JSON dictionaries, label requests by transfer direction, and guard painting and
 * chart axes. Most classes have a RunSelfTest that feeds fixed cases through the rules, throws
 * InvalidOperationException on the first mismatch and otherwise returns a PASS token; apart from
 * LiveTableBridge reusing RuntimeRecoveryRules.ClaimsActive, the classes share no state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace CynoVan.IISMonitor
{
    /// <summary>
    /// Fixed color palette exposed as read-only static fields, so every caller shares the same
    /// instances and none can reassign them.
    /// </summary>
    internal static class Theme
    {
        internal static readonly Color Navy = Color.FromArgb(5, 19, 45);
        internal static readonly Color Navy2 = Color.FromArgb(8, 30, 65);
        internal static readonly Color Panel = Color.FromArgb(12, 39, 76);
        internal static readonly Color Panel2 = Color.FromArgb(16, 49, 91);
        internal static readonly Color Border = Color.FromArgb(42, 91, 145);
        internal static readonly Color Ice = Color.FromArgb(134, 220, 255);
        internal static readonly Color Blue = Color.FromArgb(55, 155, 255);
        internal static readonly Color Silver = Color.FromArgb(222, 235, 248);
        internal static readonly Color Muted = Color.FromArgb(148, 177, 207);
        internal static readonly Color Green = Color.FromArgb(55, 207, 137);
        internal static readonly Color AttentionGreen = Color.FromArgb(116, 226, 164);
        internal static readonly Color Amber = Color.FromArgb(255, 190, 72);
        internal static readonly Color Red = Color.FromArgb(255, 92, 110);
    }

    /// <summary>
    /// One site's logging settings as produced by ParseProfiles; JavaScriptSerializer maps JSON
    /// keys onto these property names, so renaming a property silently leaves it at its default.
    /// </summary>
    internal sealed class IisSiteLoggingProfile
    {
        public string SiteName { get; set; }
        public bool LogEnabled { get; set; }
        public string LogFormat { get; set; }
        /// <summary>
        /// Comma-separated list of W3C output targets; Evaluate treats an empty value as
        /// file-capable.
        /// </summary>
        public string LogTargetW3C { get; set; }
        /// <summary>
        /// Comma-separated W3C field names; entries are trimmed and compared case-insensitively by
        /// Evaluate.
        /// </summary>
        public string LogExtFileFlags { get; set; }
        public string HttpLoggingFeatureState { get; set; }
    }

    /// <summary>
    /// Outcome of Evaluate; Report stays empty when a site list produced neither a blocker nor a
    /// limitation.
    /// </summary>
    internal sealed class IisLoggingCompatibilityResult
    {
        internal bool BlocksStart;
        internal bool HasLimitedReports;
        internal string Report = String.Empty;
    }

    internal static class IisLoggingCompatibility
    {
        /// <summary>
        /// Every site must log all of these, otherwise Evaluate records a blocker for that site.
        /// </summary>
        private static readonly string[] CoreFields = { "Date", "Time", "Method", "UriStem", "HttpStatus" };
        /// <summary>
        /// Missing any of these only adds a limitation line and never blocks monitoring.
        /// </summary>
        private static readonly string[] DetailedReportFields =
        {
            "ClientIP", "BytesSent", "BytesRecv", "TimeTaken", "UserAgent", "HttpSubStatus", "Win32Status"
        };

        /// <summary>
        /// Blank or whitespace input gives an empty list without calling the serializer; a JSON
        /// null also ends as an empty list, while malformed JSON surfaces as the serializer's
        /// exception.
        /// </summary>
        internal static List<IisSiteLoggingProfile> ParseProfiles(string json)
        {
            if (String.IsNullOrWhiteSpace(json))
                return new List<IisSiteLoggingProfile>();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            List<IisSiteLoggingProfile> values = serializer.Deserialize<List<IisSiteLoggingProfile>>(json);
            return values ?? new List<IisSiteLoggingProfile>();
        }

        /// <summary>
        /// Runs a fixed chain of checks per site: feature state, site logging switch, W3C format,
        /// file output, core fields. The first failing check adds one blocker and skips the rest
        /// for that site, so each site yields at most one blocker, and optional fields are only
        /// examined for sites that passed every required check.
        /// </summary>
        internal static IisLoggingCompatibilityResult Evaluate(IEnumerable<IisSiteLoggingProfile> selectedProfiles)
        {
            IisLoggingCompatibilityResult result = new IisLoggingCompatibilityResult();
            List<string> blockers = new List<string>();
            List<string> limitations = new List<string>();
            // A null sequence becomes empty and null entries are dropped, so a list holding only
            // nulls is handled like no selection.
            List<IisSiteLoggingProfile> profiles = (selectedProfiles ?? Enumerable.Empty<IisSiteLoggingProfile>())
                .Where(delegate(IisSiteLoggingProfile value) { return value != null; })
                .ToList();

            // An empty selection blocks start, so monitoring cannot begin with nothing to watch.
            if (profiles.Count == 0)
                blockers.Add("No selected IIS site profile was available for the compatibility check.");

            foreach (IisSiteLoggingProfile profile in profiles)
            {
                string siteName = String.IsNullOrWhiteSpace(profile.SiteName)
                    ? "(unnamed IIS site)" : profile.SiteName.Trim();
                string featureState = (profile.HttpLoggingFeatureState ?? String.Empty).Trim();
                string format = (profile.LogFormat ?? String.Empty).Trim();
                string target = (profile.LogTargetW3C ?? String.Empty).Trim();
                // For example "Date, Time,,Method" yields Date, Time and Method; the set ignores
                // case, so "date" satisfies Date.
                string[] loggedFields = (profile.LogExtFileFlags ?? String.Empty)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                HashSet<string> fields = new HashSet<string>(
                    loggedFields.Select(delegate(string value) { return value.Trim(); })
                        .Where(delegate(string value) { return value.Length > 0; }),
                    StringComparer.OrdinalIgnoreCase);

                // A prefix match, so any state text that begins with "Disabled" counts, regardless
                // of what follows.
                if (featureState.StartsWith("Disabled", StringComparison.OrdinalIgnoreCase))
                {
                    blockers.Add(siteName + ": the Windows IIS HTTP Logging feature is disabled.");
                    continue;
                }
                if (!profile.LogEnabled)
                {
                    blockers.Add(siteName + ": IIS logging is disabled for this site.");
                    continue;
                }
                // An empty format is reported as "not reported" rather than as an empty string in
                // the message.
                if (!String.Equals(format, "W3C", StringComparison.OrdinalIgnoreCase))
                {
                    blockers.Add(siteName + ": log format is " + (format.Length == 0 ? "not reported" : format) + "; W3C is required.");
                    continue;
                }
                // An empty target is accepted; otherwise any comma-separated entry equal to File
                // passes, so "File, ETW" passes and "ETW" alone fails.
                bool supportsFileOutput = target.Length == 0 ||
                    target.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                          .Any(delegate(string value) { return String.Equals(value.Trim(), "File", StringComparison.OrdinalIgnoreCase); });
                if (!supportsFileOutput)
                {
                    blockers.Add(siteName + ": W3C output is ETW-only; File or File+ETW output is required.");
                    continue;
                }

                // Lists every missing core field in CoreFields order, so one message names them
                // all.
                string[] missingCore = CoreFields.Where(delegate(string field) { return !fields.Contains(field); }).ToArray();
                if (missingCore.Length > 0)
                {
                    blockers.Add(siteName + ": missing core W3C field(s): " + String.Join(", ", missingCore) + ".");
                    continue;
                }

                string[] missingDetails = DetailedReportFields
                    .Where(delegate(string field) { return !fields.Contains(field); })
                    .ToArray();
                if (missingDetails.Length > 0)
                    limitations.Add(siteName + ": detailed reports will omit or limit " + String.Join(", ", missingDetails) + ".");
            }

            // Both flags come only from the collected lists, so a site with no blocker and all
            // detailed fields leaves both false.
            result.BlocksStart = blockers.Count > 0;
            result.HasLimitedReports = limitations.Count > 0;

            // Blocker section first, then a blank separator line only when both sections exist,
            // then the limitation section; each entry gets a bullet prefix and lines are joined
            // with the platform newline.
            List<string> report = new List<string>();
            if (blockers.Count > 0)
            {
                report.Add("REQUIRED BEFORE MONITORING:");
                report.AddRange(blockers.Select(delegate(string value) { return "• " + value; }));
            }
            if (limitations.Count > 0)
            {
                if (report.Count > 0) report.Add(String.Empty);
                report.Add("OPTIONAL FIELDS MISSING:");
                report.AddRange(limitations.Select(delegate(string value) { return "• " + value; }));
            }
            result.Report = String.Join(Environment.NewLine, report.ToArray());
            return result;
        }

        /// <summary>
        /// Three fixed scenarios: a fully logged site, a site missing optional byte fields, and
        /// several sites each failing a different required check.
        /// </summary>
        internal static string RunSelfTest()
        {
            string fullFields = "Date, Time, ClientIP, Method, UriStem, HttpStatus, BytesSent, BytesRecv, " +
                "TimeTaken, UserAgent, HttpSubStatus, Win32Status";

            IisLoggingCompatibilityResult full = Evaluate(new[] {
                new IisSiteLoggingProfile {
                    SiteName = "Ready", LogEnabled = true, LogFormat = "W3C",
                    LogTargetW3C = "File, ETW", LogExtFileFlags = fullFields,
                    HttpLoggingFeatureState = "Enabled"
                }
            });
            if (full.BlocksStart || full.HasLimitedReports)
                throw new InvalidOperationException("A fully compatible W3C site did not pass the read-only preflight.");

            // This site lacks BytesSent and BytesRecv, so it must be limited but not blocked, with
            // BytesSent named in the report.
            IisLoggingCompatibilityResult limited = Evaluate(new[] {
                new IisSiteLoggingProfile {
                    SiteName = "Legacy", LogEnabled = true, LogFormat = "W3C",
                    LogTargetW3C = "File",
                    LogExtFileFlags = "Date, Time, ClientIP, Method, UriStem, HttpStatus, TimeTaken, UserAgent, HttpSubStatus, Win32Status",
                    HttpLoggingFeatureState = "Enabled"
                }
            });
            if (limited.BlocksStart || !limited.HasLimitedReports || limited.Report.IndexOf("BytesSent", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("A W3C site missing byte fields was not classified as limited.");

            // Each of these three sites fails a different required check, giving three blockers;
            // only the ETW-only wording is asserted.
            IisLoggingCompatibilityResult mixed = Evaluate(new[] {
                new IisSiteLoggingProfile {
                    SiteName = "Disabled", LogEnabled = false, LogFormat = "W3C",
                    LogTargetW3C = "File", LogExtFileFlags = fullFields,
                    HttpLoggingFeatureState = "Enabled"
                },
                new IisSiteLoggingProfile {
                    SiteName = "EtwOnly", LogEnabled = true, LogFormat = "W3C",
                    LogTargetW3C = "ETW", LogExtFileFlags = fullFields,
                    HttpLoggingFeatureState = "Enabled"
                },
                new IisSiteLoggingProfile {
                    SiteName = "WrongFormat", LogEnabled = true, LogFormat = "NCSA",
                    LogTargetW3C = "File", LogExtFileFlags = fullFields,
                    HttpLoggingFeatureState = "Enabled"
                }
            });
            if (!mixed.BlocksStart || mixed.Report.IndexOf("ETW-only", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("Unavailable W3C file logging did not block a misleading run.");

            return "PASS:IIS_W3C_READ_ONLY_COMPATIBILITY_PREFLIGHT";
        }
    }

    internal static class RuntimeRecoveryRules
    {
        /// <summary>
        /// Upper bound in seconds on heartbeat age for IsHeartbeatFresh.
        /// </summary>
        internal const int HeartbeatTimeoutSeconds = 20;

        /// <summary>
        /// Case-insensitive substring match, so any state containing RUNNING, FINALIZING or STOP
        /// REQUESTED counts as active; null and texts such as COMPLETED do not.
        /// </summary>
        internal static bool ClaimsActive(string state)
        {
            string value = state ?? String.Empty;
            return value.IndexOf("RUNNING", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("FINALIZING", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("STOP REQUESTED", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Unparseable text is stale. Age is measured in UTC, and a heartbeat counts as fresh from
        /// 300 seconds ahead of now up to 20 seconds behind; for example 3 seconds old is fresh, 26
        /// minutes old is not.
        /// </summary>
        internal static bool IsHeartbeatFresh(string lastUpdate, DateTimeOffset now)
        {
            DateTimeOffset heartbeat;
            if (!DateTimeOffset.TryParse(lastUpdate,
                                         CultureInfo.InvariantCulture,
                                         DateTimeStyles.None,
                                         out heartbeat))
                return false;
            double age = (now.ToUniversalTime() - heartbeat.ToUniversalTime()).TotalSeconds;
            return age >= -300 && age <= HeartbeatTimeoutSeconds;
        }

        /// <summary>
        /// True only when the metric state claims activity and the task state, trimmed and compared
        /// ignoring case, is exactly Ready, Disabled or MISSING. Running, Queued, UNKNOWN or any
        /// other text gives false.
        /// </summary>
        internal static bool IsOrphaned(string taskState, string metricState, string lastUpdate, DateTimeOffset now)
        {
            string normalizedTask = (taskState ?? String.Empty).Trim();
            /* A stale or delayed state file does not prove that a worker has
               died. Only a definitively non-running Scheduled Task classifies
               an active claim as orphaned. */
            bool running = String.Equals(normalizedTask, "Running", StringComparison.OrdinalIgnoreCase);
            bool definitivelyNotRunning = String.Equals(normalizedTask, "Ready", StringComparison.OrdinalIgnoreCase) ||
                                          String.Equals(normalizedTask, "Disabled", StringComparison.OrdinalIgnoreCase) ||
                                          String.Equals(normalizedTask, "MISSING", StringComparison.OrdinalIgnoreCase);
            bool activeClaim = ClaimsActive(metricState);
            if (!activeClaim)
                return false;
            // For a task that is not Running, only the three definitive states count; an
            // indeterminate value such as UNKNOWN falls through as false.
            if (!running)
                return definitivelyNotRunning;
            return false;
        }

        /// <summary>
        /// Accepts the same three non-running states that IsOrphaned treats as definitive; null,
        /// empty or any other text is refused.
        /// </summary>
        internal static bool CanInstallForTaskState(string taskState)
        {
            string state = (taskState ?? String.Empty).Trim();
            return String.Equals(state, "Ready", StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(state, "Disabled", StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(state, "MISSING", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the embedded manifest resource as UTF-8 text, throwing when the assembly does
        /// not contain it.
        /// </summary>
        internal static string BuildDiagnosticsPowerShell()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZENRITRO.IISMonitor.Control.ps1"))
            {
                if (stream == null)
                    throw new InvalidOperationException("The signed control resource is missing.");
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        internal static string RunSelfTest()
        {
            // A fixed reference time; the cases below use timestamps either a few seconds or many
            // minutes before it.
            DateTimeOffset now = DateTimeOffset.Parse("2026-08-12T04:55:00-04:00", CultureInfo.InvariantCulture);
            // A missing task with a RUNNING snapshot must be orphaned.
            if (!IsOrphaned("MISSING", "RUNNING", "2026-08-12T04:29:00-04:00", now))
                throw new InvalidOperationException("A missing task plus a stale RUNNING snapshot was not classified as orphaned.");
            if (!IsOrphaned("Ready", "FINALIZING", "2026-08-12T04:54:57-04:00", now))
                throw new InvalidOperationException("A non-running task plus an active snapshot was not classified as orphaned.");
            // A Running task must never be orphaned, whether its snapshot is seconds or minutes
            // old.
            if (IsOrphaned("Running", "RUNNING", "2026-08-12T04:54:57-04:00", now))
                throw new InvalidOperationException("A healthy task with a fresh heartbeat was incorrectly classified as orphaned.");
            if (IsOrphaned("Running", "RUNNING", "2026-08-12T04:29:00-04:00", now))
                throw new InvalidOperationException("A running task was incorrectly killed solely because its telemetry snapshot was delayed.");
            /* An indeterminate Task Scheduler query must not be promoted to
               orphaned. */
            if (IsOrphaned("UNKNOWN", "RUNNING", "2026-08-12T04:29:00-04:00", now))
                throw new InvalidOperationException("An indeterminate task query was incorrectly treated as permission to terminate a possibly running worker.");
            // A non-active state such as COMPLETED is never orphaned, even with the task missing.
            if (IsOrphaned("MISSING", "COMPLETED", "2026-08-12T04:29:00-04:00", now))
                throw new InvalidOperationException("A completed session was incorrectly classified as orphaned.");
            // The install gate must accept exactly Ready, Disabled and MISSING and reject active
            // or indeterminate states.
            if (!CanInstallForTaskState("Ready") || !CanInstallForTaskState("Disabled") ||
                !CanInstallForTaskState("MISSING") || CanInstallForTaskState("Running") ||
                CanInstallForTaskState("Queued") || CanInstallForTaskState("UNKNOWN"))
                throw new InvalidOperationException("The engine installation gate accepted an active or indeterminate Scheduled Task state.");
            return "PASS:REBOOT_ORPHAN_AND_STALE_STATE_RECOVERY";
        }
    }

    internal static class FinalSessionDisplayRules
    {
        /// <summary>
        /// Ordered from no queue evidence through a single isolated observation to a condition that
        /// marks the session critical.
        /// </summary>
        internal enum QueueSeverityLevel
        {
            None = 0,
            Transient,
            Critical
        }

        // A stopped engine intentionally has no live metrics folder. The UI is
        // read-only but must still show the latest published snapshot; destroy
        // and restart remain the only commands that mutate task/session state.
        internal static bool ShouldLoadHistoricalSnapshot(
            bool currentMetricsLoaded,
            bool taskClaimsActive)
        {
            // True only when both inputs are false; live metrics or an active claim suppress the
            // historical fallback.
            return !currentMetricsLoaded && !taskClaimsActive;
        }

        // Queue history is cumulative until an installation is destroyed. Keep
        // the maximum visible after idle recovery instead of hiding it behind a
        // zero current value.
        internal static bool HasQueueEvidence(double currentQueue, double peakQueue, double queuePositiveSamples)
        {
            return currentQueue > 0.0 || peakQueue > 0.0 || queuePositiveSamples > 0.0;
        }

        // Severity follows cumulative evidence rather than the current queue.
        // One sample is transient noise. Repeated or high-ratio burden, a
        // multi-request queue, or a peak above one is an actionable capacity
        // condition even after the queue has recovered.
        internal static QueueSeverityLevel GetQueueSeverity(
            double currentQueue, double peakQueue,
            double queuePositiveSamples, double queueSamples)
        {
            // Current and peak are combined so that a drained queue still reports its historical
            // maximum.
            double maximum = Math.Max(currentQueue, peakQueue);
            // None only when no queue depth was ever positive and no sample recorded a queue.
            if (maximum <= 0.0 && queuePositiveSamples <= 0.0)
                return QueueSeverityLevel.None;
            // Percentage of samples that saw a queue; zero samples give 0 instead of dividing by
            // zero.
            double ratio = queueSamples > 0.0
                ? (queuePositiveSamples / queueSamples) * 100.0
                : 0.0;

            // One percent or more is critical: 100 of 10000 samples is exactly 1.0, while 1 of
            // 17430 is about 0.006.
            if (ratio >= 1.0)
                return QueueSeverityLevel.Critical;
            // Transient only when the queue never exceeded one request and at most one sample saw
            // it; a peak of 5 or two positive samples falls through to Critical.
            if (maximum <= 1.0 && queuePositiveSamples <= 1.0)
                return QueueSeverityLevel.Transient;
            return QueueSeverityLevel.Critical;
        }

        // A finalized snapshot is historical evidence, not proof that recovery
        // is poor. Abnormal termination and sustained measured pressure remain
        // critical without injecting the outcome into the normal Health Score.
        internal static bool IsCritical(
            string state,
            string verdict,
            double rejected,
            QueueSeverityLevel queueSeverity,
            bool persistent5xx,
            double criticalW3CErrors)
        {
            // Any single condition makes the session critical: FAILED anywhere in the state, a
            // verdict starting with CRITICAL or INCOMPLETE, rejections, Critical queue severity,
            // persistent 5xx or critical W3C errors. Transient queue severity alone does not.
            string resultState = state ?? String.Empty;
            string finalVerdict = verdict ?? String.Empty;
            return resultState.IndexOf("FAILED", StringComparison.OrdinalIgnoreCase) >= 0 ||
                finalVerdict.StartsWith("CRITICAL", StringComparison.OrdinalIgnoreCase) ||
                finalVerdict.StartsWith("INCOMPLETE", StringComparison.OrdinalIgnoreCase) ||
                rejected > 0.0 || queueSeverity == QueueSeverityLevel.Critical ||
                persistent5xx || criticalW3CErrors > 0.0;
        }

        internal static string RunSelfTest()
        {
            if (!ShouldLoadHistoricalSnapshot(false, false) ||
                ShouldLoadHistoricalSnapshot(false, true) ||
                ShouldLoadHistoricalSnapshot(true, false))
                throw new InvalidOperationException("The finalized-session snapshot fallback rule is incorrect.");
            // A drained queue with peak 976 must still show evidence, while all-zero inputs must
            // not.
            if (!HasQueueEvidence(0, 976, 15) || HasQueueEvidence(0, 0, 0))
                throw new InvalidOperationException("Historical queue evidence was not preserved after the queue drained.");
            // One sample one deep is Transient, while a second sample, a deeper peak or a 1% ratio
            // each make it Critical.
            if (GetQueueSeverity(0, 1, 1, 17430) != QueueSeverityLevel.Transient ||
                GetQueueSeverity(0, 1, 2, 17430) != QueueSeverityLevel.Critical ||
                GetQueueSeverity(0, 5, 1, 17430) != QueueSeverityLevel.Critical ||
                GetQueueSeverity(0, 1, 100, 10000) != QueueSeverityLevel.Critical ||
                GetQueueSeverity(0, 0, 0, 17430) != QueueSeverityLevel.None)
                throw new InvalidOperationException("Queue severity did not distinguish one isolated observation from critical session evidence.");
            if (!IsCritical("STOPPED GRACEFULLY BY REQUEST", "CRITICAL: Sustained queue pressure.", 0, QueueSeverityLevel.Critical, false, 0) ||
                IsCritical("STOPPED GRACEFULLY BY REQUEST", "ATTENTION: One transient queued request.", 0, QueueSeverityLevel.Transient, false, 0) ||
                IsCritical("STOPPED GRACEFULLY BY REQUEST", "HEALTHY", 0, QueueSeverityLevel.None, false, 0))
                throw new InvalidOperationException("Finalized health severity did not follow cumulative session evidence.");
            return "PASS:FINAL_SESSION_DISPLAY_AND_QUEUE_HISTORY";
        }
    }

    internal static class LiveTableBridge
    {
        /// <summary>
        /// Returns the objects found in the array under key. A missing key, null value,
        /// non-enumerable value or string yields an empty list; strings are excluded because a
        /// string is itself enumerable.
        /// </summary>
        internal static List<Dictionary<string, object>> GetRows(Dictionary<string, object> metrics, string key)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            object raw;
            if (metrics == null || !metrics.TryGetValue(key, out raw) || raw == null || raw is String)
                return rows;
            IEnumerable values = raw as IEnumerable;
            if (values == null)
                return rows;
            foreach (object item in values)
            {
                // Array elements that are not JSON objects are skipped rather than failing the
                // whole table.
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row != null)
                    rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Formats with the invariant culture so numbers keep a '.' decimal separator whatever the
        /// machine locale; a missing key or null value returns fallback.
        /// </summary>
        internal static string GetString(Dictionary<string, object> row, string key, string fallback)
        {
            object value;
            if (row == null || !row.TryGetValue(key, out value) || value == null)
                return fallback;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing key becomes "0" and any text that does not parse as a 64-bit integer also
        /// yields 0, so 0 cannot tell absent from zero.
        /// </summary>
        internal static long GetLong(Dictionary<string, object> row, string key)
        {
            long result;
            if (!Int64.TryParse(GetString(row, key, "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return 0;
            return result;
        }

        /// <summary>
        /// Returns null when the key is missing or its text does not parse, which keeps "no value"
        /// distinct from 0.
        /// </summary>
        internal static double? GetNullableDouble(Dictionary<string, object> row, string key)
        {
            double result;
            string raw = GetString(row, key, String.Empty);
            if (!Double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return null;
            return result;
        }

        /// <summary>
        /// An active state accepts any external snapshot; otherwise the snapshot must report the
        /// same completed-request count. For example RUNNING with 2 versus 3 is accepted, a
        /// graceful stop with 2 versus 3 is refused, COMPLETED with 3 and 3 is accepted.
        /// </summary>
        internal static bool CanUseExternalSnapshotForState(
            string state,
            long publishedCompletedRequests,
            long currentCompletedRequests)
        {
            return RuntimeRecoveryRules.ClaimsActive(state) ||
                   publishedCompletedRequests == currentCompletedRequests;
        }

        /// <summary>
        /// Parses sample payloads and checks row counts, string and numeric values, the split
        /// between compact metrics and the separate live-table snapshot, the snapshot gate and
        /// transfer labels.
        /// </summary>
        internal static string RunSelfTest()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> parsed = serializer.Deserialize<Dictionary<string, object>>(
                "{\"LiveTableSource\":\"ATOMIC_LIVE_METRICS_JSON\",\"LiveSites\":" +
                "[{\"SiteName\":\"ProbeSite\",\"Requests\":3}],\"LiveFiles\":" +
                "[{\"SiteName\":\"ProbeSite\",\"UriStem\":\"/probe\",\"Requests\":2,\"DownloadRequests\":1,\"DownloadBytesSent\":2048,\"UploadRequests\":1,\"UploadBytesReceived\":4096}]," +
                "\"LiveRequestHistory\":[{\"Method\":\"GET\",\"Status\":\"304\"}],\"LiveStatuses\":" +
                "[{\"HttpStatus\":\"200\",\"Requests\":3,\"AffectedSites\":\"ProbeSite\"}],\"LiveClassifications\":" +
                "[{\"Classification\":\"STANDARD_OR_UNCLASSIFIED\",\"Requests\":3}]}");
            if (GetRows(parsed, "LiveSites").Count != 1 || GetRows(parsed, "LiveFiles").Count != 1 ||
                GetRows(parsed, "LiveRequestHistory").Count != 1 || GetRows(parsed, "LiveStatuses").Count != 1 ||
                GetRows(parsed, "LiveClassifications").Count != 1)
                throw new InvalidOperationException("Compiled live-table JSON bridge returned an incorrect row count.");
            Dictionary<string, object> row = GetRows(parsed, "LiveSites")[0];
            if (GetString(row, "SiteName", String.Empty) != "ProbeSite" || GetLong(row, "Requests") != 3)
                throw new InvalidOperationException("Compiled live-table JSON bridge returned incorrect values.");
            Dictionary<string, object> transfer = GetRows(parsed, "LiveFiles")[0];
            if (GetLong(transfer, "DownloadBytesSent") != 2048 || GetLong(transfer, "UploadBytesReceived") != 4096)
                throw new InvalidOperationException("Compiled live-table JSON bridge lost numeric transfer semantics.");
            // The compact metrics carry only the revision and completed-request count and no
            // tables, while the separate live snapshot carries the tables themselves.
            Dictionary<string, object> compactMetrics = serializer.Deserialize<Dictionary<string, object>>(
                "{\"SessionDirectory\":\"C:\\\\Results\\\\Sessions\\\\IISMonitor_Probe\"," +
                "\"LiveTablesJson\":\"C:\\\\Results\\\\Sessions\\\\IISMonitor_Probe\\\\LIVE_TABLES.json\"," +
                "\"LiveTablesRevision\":7,\"LiveTablesCompletedRequests\":3}");
            Dictionary<string, object> liveSnapshot = serializer.Deserialize<Dictionary<string, object>>(
                "{\"LiveTableSource\":\"ATOMIC_SESSION_LIVE_TABLES_JSON\"," +
                "\"SessionDirectory\":\"C:\\\\Results\\\\Sessions\\\\IISMonitor_Probe\"," +
                "\"LiveTablesRevision\":7,\"CompletedRequests\":3,\"LiveSites\":" +
                "[{\"SiteName\":\"ProbeSite\",\"Requests\":3}],\"LiveFiles\":[],\"LiveRequestHistory\":[]," +
                "\"LiveStatuses\":[],\"LiveClassifications\":[]}");
            if (compactMetrics.ContainsKey("LiveTableSource") ||
                GetRows(compactMetrics, "LiveSites").Count != 0 ||
                GetLong(compactMetrics, "LiveTablesRevision") != 7 ||
                GetLong(compactMetrics, "LiveTablesCompletedRequests") != 3 ||
                GetString(liveSnapshot, "LiveTableSource", String.Empty) != "ATOMIC_SESSION_LIVE_TABLES_JSON" ||
                GetRows(liveSnapshot, "LiveSites").Count != 1 ||
                GetLong(liveSnapshot, "LiveTablesRevision") != 7 ||
                GetLong(liveSnapshot, "CompletedRequests") != 3 ||
                !CanUseExternalSnapshotForState("RUNNING", 2, 3) ||
                !CanUseExternalSnapshotForState("COMPLETED", 3, 3) ||
                CanUseExternalSnapshotForState("STOPPED GRACEFULLY BY REQUEST", 2, 3))
                throw new InvalidOperationException("Separate compact-metrics and live-table JSON bridge contract failed.");
            if (TransferSemantics.DescribeRequest("GET", "304") != "Cache validation" ||
                TransferSemantics.DescribeRequest("GET", "200") != "Download from server" ||
                TransferSemantics.DescribeRequest("PUT", "201") != "Upload to server")
                throw new InvalidOperationException("Compiled transfer-direction rules failed.");
            return "PASS:COMPILED_LIVE_TABLE_JSON_BRIDGE";
        }
    }

    internal static class TransferSemantics
    {
        /* Direction is defined by the verb before HTTP status semantics. A
           GET/304 is a cache validation; a successful GET response is a
           download. Other results never change the verb's direction. */
        internal static string DescribeRequest(string method, string status)
        {
            // The verb is trimmed and upper-cased invariantly; a status that does not parse leaves
            // httpStatus at 0.
            string normalizedMethod = (method ?? String.Empty).Trim().ToUpperInvariant();
            int httpStatus;
            Int32.TryParse((status ?? String.Empty).Trim(),
                           NumberStyles.Integer,
                           CultureInfo.InvariantCulture,
                           out httpStatus);
            // For GET, 304 is a cache validation, any other 2xx except 204 is a download, and
            // every remaining status, including 204, errors and an unparsed 0, stays a download
            // request.
            if (normalizedMethod == "GET")
            {
                if (httpStatus == 304) return "Cache validation";
                if (httpStatus >= 200 && httpStatus < 300 && httpStatus != 204)
                    return "Download from server";
                return "Download request / response";
            }
            if (normalizedMethod == "HEAD")
                return "Header / cache check";
            if (normalizedMethod == "PUT" || normalizedMethod == "PATCH")
                return "Upload to server";
            if (normalizedMethod == "POST")
                return "API / form submission";
            if (normalizedMethod == "PROPFIND" || normalizedMethod == "OPTIONS")
                return "Metadata / capability check";
            if (normalizedMethod == "MOVE" || normalizedMethod == "COPY" ||
                normalizedMethod == "DELETE" || normalizedMethod == "MKCOL" ||
                normalizedMethod == "LOCK" || normalizedMethod == "UNLOCK")
                return "WebDAV action";
            // Unrecognized verbs, including an empty one, get the generic label.
            return "Request / response";
        }

        /// <summary>
        /// Counts distinct active categories, with metadata and WebDAV actions sharing one and
        /// cache validations not counted. Two or more categories give Mixed activity, so 5
        /// downloads and 1 upload are mixed, while 5 downloads with 2 cache validations give
        /// Downloads + cache checks.
        /// </summary>
        internal static string DescribeAggregate(long downloads, long uploads, long submissions, long metadata, long actions, long cacheValidations)
        {
            int categoryCount = (downloads > 0 ? 1 : 0) + (uploads > 0 ? 1 : 0) + (submissions > 0 ? 1 : 0) + ((metadata + actions) > 0 ? 1 : 0);
            if (categoryCount > 1)
                return "Mixed activity";
            if (downloads > 0)
                return cacheValidations > 0 ? "Downloads + cache checks" : "Download from server";
            if (uploads > 0) return "Upload to server";
            if (submissions > 0) return "API / form submission";
            if ((metadata + actions) > 0) return "Metadata / WebDAV action";
            // Reached only when cache validations are the sole activity.
            if (cacheValidations > 0) return "Cache validation";
            return "Request / response";
        }
    }

    internal static class UiPaintSafety
    {
        /// <summary>
        /// Both dimensions must be positive; a zero or negative width or height is not drawable.
        /// </summary>
        internal static bool HasDrawableArea(Rectangle bounds)
        {
            return bounds.Width > 0 && bounds.Height > 0;
        }

        /// <summary>
        /// Paints a zero-width rectangle and a 4 by 4 one onto a small bitmap; the test passes as
        /// long as neither call throws.
        /// </summary>
        internal static string RunSelfTest()
        {
            Rectangle restore = new Rectangle(0, 0, 0, 145);
            if (HasDrawableArea(restore))
                throw new InvalidOperationException("A zero-width restore rectangle was incorrectly considered drawable.");
            using (Bitmap bitmap = new Bitmap(4, 4))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                GradientHeader.PaintSurface(graphics, restore);
                GradientHeader.PaintSurface(graphics, new Rectangle(0, 0, 4, 4));
            }
            return "PASS:ZERO_SIZE_PAINT_AND_RESTORE_GUARD";
        }
    }

    internal static class ChartAxisSafety
    {
        /// <summary>
        /// Takes the largest finite positive value, or returns 1.0 when there is none, then pads it
        /// by 10% and rounds up to 1, 2, 5 or 10 times a power of ten. For example 1 becomes 1.1
        /// and then 2, 976 becomes 1073.6 and then 2000, and 47 becomes 51.7 and then 100.
        /// </summary>
        internal static double GetSafeMaximum(IEnumerable<double> values)
        {
            double observed = 0.0;
            if (values != null)
            {
                foreach (double value in values)
                {
                    if (!Double.IsNaN(value) && !Double.IsInfinity(value) && value > observed)
                        observed = value;
                }
            }
            if (observed <= 0.0)
                return 1.0;

            double padded = observed * 1.10;
            double magnitude = Math.Pow(10.0, Math.Floor(Math.Log10(padded)));
            double normalized = padded / magnitude;
            double step = normalized <= 1.0 ? 1.0 : (normalized <= 2.0 ? 2.0 : (normalized <= 5.0 ? 5.0 : 10.0));
            double maximum = step * magnitude;
            // If padding overflows to infinity the result is not finite, so the axis falls back to
            // 1.0.
            return maximum > 0.0 && !Double.IsNaN(maximum) && !Double.IsInfinity(maximum) ? maximum : 1.0;
        }

        /// <summary>
        /// The window covers at least the last 30 seconds: data 9 seconds old still starts the axis
        /// 30 seconds back, while older data starts at the oldest point. An oldest time after
        /// newest is first clamped to newest.
        /// </summary>
        internal static DateTime GetVisibleStart(DateTime oldest, DateTime newest)
        {
            if (oldest > newest) oldest = newest;
            DateTime defaultStart = newest.AddSeconds(-30.0);
            return oldest > defaultStart ? defaultStart : oldest;
        }

        internal static string RunSelfTest()
        {
            // Empty and all-zero inputs must give 1.0, positive data must give more than 1.0, and
            // a 9-second history must still show the full 30-second window.
            double empty = GetSafeMaximum(new double[0]);
            double zeros = GetSafeMaximum(new double[]{0, 0});
            double positive = GetSafeMaximum(new double[]{1, 1, 1});
            DateTime newest = new DateTime(2026, 8, 13, 14, 11, 6, DateTimeKind.Local);
            DateTime start = GetVisibleStart(newest.AddSeconds(-9), newest);
            if (empty != 1.0 || zeros != 1.0 || positive <= 1.0 || start != newest.AddSeconds(-30))
                throw new InvalidOperationException("The startup chart-axis safety rules returned an invalid range.");
            return "PASS:CHART_STARTUP_AXES";
        }
    }

}
