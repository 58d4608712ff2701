/*
 * Installs, drives and removes a PowerShell monitoring engine kept in a fixed
 * CommonApplicationData folder, and manages the result folders it writes under a Desktop root.
 * EnsureInstalled reads the scheduled task state and recovers an interrupted run if needed. It
 * then copies the running assembly and the embedded scripts into the engine folder and runs the
 * install script. Start, Stop, StopAndRemove and the query methods each launch powershell.exe with
 * a time limit and capped output. Before a write or delete, path checks pin each target to a
 * direct child of the result or engine folder and refuse reparse points. PackageLatest and
 * DeleteMonitorStorageItems keep the results under a 1,000 MB ceiling, while two volatile flags
 * carry the removal outcome between StopAndRemove calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace CynoVan.IISMonitor
{
    /// <summary>
    /// The two volatile flags are the only fields that change after construction; every other field
    /// is a path fixed by the constructor.
    /// </summary>
    internal sealed class EngineManager
    {
        private const string TaskName = "AI Creations Now IIS Monitor 3.0 Worker";
        /// <summary>
        /// Compared case-insensitively with the Version value in the installed settings.json when a
        /// task is already running; any difference stops EnsureInstalled from continuing.
        /// </summary>
        private const string CurrentVersion = "3.0.20";
        /// <summary>
        /// Compared with the EngineBuild value in settings.json alongside CurrentVersion; both must
        /// match before a running worker is accepted as the current engine.
        /// </summary>
        private const string CurrentEngineBuild = "3.0.20-E-HIGHLOAD-HF6-RAMSAFE2-QATTN1-NET2-FLICKER1";
        /// <summary>
        /// Equals 1000 × 1024 × 1024 bytes, shown to users as the 1,000 MB ceiling. It bounds the
        /// sum that GetMonitorOwnedStorageBytes measures across Sessions, Packages, Current, the
        /// engine folder and staging files.
        /// </summary>
        private const long ResultsStorageCeilingBytes = 1048576000L;
        /// <summary>
        /// Counts every file and folder entry visited by one GetDirectoryBytesStrict call; going
        /// past it throws rather than returning a partial total.
        /// </summary>
        private const int StorageMeasurementEntryBudget = 100000;
        /// <summary>
        /// Wall-clock bound in milliseconds for one GetDirectoryBytesStrict call, checked together
        /// with the entry budget on each entry visited.
        /// </summary>
        private const long StorageMeasurementTimeBudgetMs = 3000L;
        /// <summary>
        /// Cap applied separately to the captured standard output and standard error of each child
        /// process, counted in characters including appended newlines.
        /// </summary>
        private const int MaximumProcessOutputCharacters = 2097152;
        /// <summary>
        /// Desktop folder given to the constructor; it is passed to the install script as
        /// -DesktopRoot and is the parent of resultRoot.
        /// </summary>
        private readonly string desktopRoot;
        /// <summary>
        /// All result folders hang directly under this root: Current, Sessions and Packages, plus
        /// top-level .PackageLatest-*.tmp staging files.
        /// </summary>
        private readonly string resultRoot;
        /// <summary>
        /// Holds live state files such as LIVE_METRICS.json, LATEST_SESSION.txt, TASK_STATUS.txt
        /// and RECOVERY_REPORT.txt.
        /// </summary>
        private readonly string currentRoot;
        /// <summary>
        /// Taken from ProductPaths.EngineRoot. EnsureInstallRootSafe and the removal fallback
        /// refuse to act unless it resolves to CommonApplicationData\IISMonitor3\Engine.
        /// </summary>
        private readonly string installRoot;
        /// <summary>
        /// Full path built from the Windows folder, so the executable is not looked up through PATH
        /// or the working directory.
        /// </summary>
        private readonly string powershell;
        /// <summary>
        /// Set true only when StopAndRemove or the fallback has verified the task is missing and
        /// the engine folder is gone. A later StopAndRemove then returns without running scripts.
        /// </summary>
        private volatile bool engineRemoved;
        /// <summary>
        /// True when removal had to go through the forced fallback or the scripts reported
        /// warnings, incomplete or forced steps. CleanupForInstaller treats it as a blocking
        /// condition.
        /// </summary>
        private volatile bool engineRemovalIncomplete;
        /// <summary>
        /// Only computes paths; no folder is created or checked until a method runs.
        /// </summary>
        internal EngineManager(string desktop)
        {
            desktopRoot = desktop;
            resultRoot = Path.Combine(desktopRoot, "AI Creations Now IIS Monitor Results");
            currentRoot = Path.Combine(resultRoot, "Current");
            installRoot = ProductPaths.EngineRoot;
            powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
        }

        /// <summary>
        /// Returns RUNNING_ENGINE_LEFT_UNCHANGED when an up-to-date worker is running, otherwise
        /// the install script's output. The steps run in order: folder setup, orphan recovery,
        /// running-version check, task-state gate, file copy, script install. Any step may throw
        /// before later ones run.
        /// </summary>
        internal string EnsureInstalled()
        {
            // Runs before any folder is created, so a refused caller leaves no Desktop folders
            // behind.
            InstalledApplication.DemandAccess();
            // Creates the result root if needed and then its three direct subfolders; each helper
            // also rejects reparse points.
            EnsureResultRootSafe(true);
            EnsureDirectResultDirectorySafe(currentRoot, true);
            EnsureDirectResultDirectorySafe(Path.Combine(resultRoot, "Sessions"), true);
            EnsureDirectResultDirectorySafe(Path.Combine(resultRoot, "Packages"), true);

            // The task state and LIVE_METRICS.json snapshot are read before anything else changes,
            // so IsOrphaned judges the previous run as it was left.
            string taskState = GetTaskState();
            RuntimeSnapshot snapshot = ReadRuntimeSnapshot();
            if (RuntimeRecoveryRules.IsOrphaned(taskState, snapshot.State, snapshot.LastUpdate, DateTimeOffset.Now))
            {
                // The task is removed before recovery writes its report, and the state is read
                // again afterwards so the checks below see the state after removal.
                ForceRemoveExactTask();
                RecoverInterruptedRuntime(snapshot, taskState);
                taskState = GetTaskState();
            }

            // A running worker is accepted only if it is already the current version and build. An
            // empty value from a missing or unreadable settings.json counts as a mismatch and is
            // shown as unknown or pre-Revision-E in the message.
            if (string.Equals(taskState, "Running", StringComparison.OrdinalIgnoreCase))
            {
                // A running task is never overwritten from the new executable. Existing sessions remain untouched.
                string existingVersion = ReadInstalledVersion();
                string existingEngineBuild = ReadInstalledEngineBuild();
                if (!string.Equals(existingVersion, CurrentVersion, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(existingEngineBuild, CurrentEngineBuild, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "An earlier IIS Monitor worker (version " + (string.IsNullOrWhiteSpace(existingVersion) ? "unknown" : existingVersion) + ", engine " + (string.IsNullOrWhiteSpace(existingEngineBuild) ? "pre-Revision-E" : existingEngineBuild) + ") is still running. Stop & Finalize it before starting engine 3.0.20-E-HIGHLOAD-HF6-RAMSAFE2-QATTN1-NET2-FLICKER1. Existing result sessions will remain preserved.");
                }
                // An engine is present and current, so any earlier removal outcome recorded in the
                // flags no longer applies.
                engineRemoved = false;
                engineRemovalIncomplete = false;
                return "RUNNING_ENGINE_LEFT_UNCHANGED";
            }

            // Any state CanInstallForTaskState does not accept stops the install before a file is
            // written; the message names Ready, Disabled or missing as the states it expects.
            if (!RuntimeRecoveryRules.CanInstallForTaskState(taskState))
            {
                throw new InvalidOperationException(
                    "The IIS Monitor Scheduled Task is in the indeterminate or transitional state '" + taskState + "'. Revision E will not overwrite engine files unless the exact task is Ready, Disabled, or missing. Wait a few seconds and reopen the monitor; no worker was terminated or changed.");
            }

            // Creates CommonApplicationData\IISMonitor3\Engine if missing and scans it for reparse
            // points before the first file copy.
            EnsureInstallRootSafe(true);
            // The runtime executable is copied before the scripts. Each copy goes through a .new
            // file that is then moved over the final name.
            InstallRuntimeAssembly();
            // Each call maps an embedded resource name to a fixed file name in the engine folder.
            // Install-Engine, Start-Monitor, Stop-Monitor and Uninstall-Engine are later run by
            // these exact names.
            Extract("ZENRITRO.IISMonitor.Engine.MonitorCore.ps1", "MonitorCore.ps1");
            Extract("ZENRITRO.IISMonitor.Engine.Common.psm1", "IISMonitor.Common.psm1");
            Extract("ZENRITRO.IISMonitor.Engine.Install.ps1", "Install-Engine.ps1");
            Extract("ZENRITRO.IISMonitor.Engine.Start.ps1", "Start-Monitor.ps1");
            Extract("ZENRITRO.IISMonitor.Engine.Stop.ps1", "Stop-Monitor.ps1");
            Extract("ZENRITRO.IISMonitor.Engine.TaskRunner.ps1", "TaskRunner.ps1");
            Extract("ZENRITRO.IISMonitor.Engine.Uninstall.ps1", "Uninstall-Engine.ps1");
            // The install script gets 60 seconds; a timeout or non-zero exit throws from
            // RunProcess and the flags below are not reset.
            string result = RunPowerShellFile(Path.Combine(installRoot, "Install-Engine.ps1"), "-DesktopRoot " + ArgumentQuote(desktopRoot), 60);
            engineRemoved = false;
            engineRemovalIncomplete = false;
            return result;
        }

        /// <summary>
        /// Returns the Version value from the engine's Config\settings.json as a string. Returns
        /// empty when the file is missing, the JSON fails to parse, the key is absent or its value
        /// is null; any exception is swallowed. A numeric value such as 3 comes back as "3".
        /// </summary>
        private string ReadInstalledVersion()
        {
            try
            {
                string settingsPath = Path.Combine(installRoot, "Config", "settings.json");
                if (!File.Exists(settingsPath)) return string.Empty;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> values = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(settingsPath, Encoding.UTF8));
                object v;
                return values != null && values.TryGetValue("Version", out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Same lookup as ReadInstalledVersion but for the EngineBuild key. The file is read and
        /// parsed a second time, so the two values come from separate reads.
        /// </summary>
        private string ReadInstalledEngineBuild()
        {
            try
            {
                string settingsPath = Path.Combine(installRoot, "Config", "settings.json");
                if (!File.Exists(settingsPath)) return string.Empty;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> values = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(settingsPath, Encoding.UTF8));
                object v;
                return values != null && values.TryGetValue("EngineBuild", out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            }
            catch { return string.Empty; }
        }


        /// <summary>
        /// Copies the currently executing assembly into the engine folder as
        /// IISMonitor.Runtime.exe.
        /// </summary>
        private void InstallRuntimeAssembly()
        {
            EnsureInstallRootSafe(false);
            string sourcePath = Assembly.GetExecutingAssembly().Location;
            // Location can be empty for an assembly loaded without a file, so both empty and
            // missing paths stop here.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                throw new InvalidOperationException("The compiled runtime assembly could not be located for the high-throughput worker.");
            string destinationPath = Path.Combine(installRoot, "IISMonitor.Runtime.exe");
            string pendingPath = destinationPath + ".new";
            // Both the final and the pending name must be direct children of the engine folder and
            // must not be reparse points when they exist.
            EnsureDirectInstallFileSafe(destinationPath);
            EnsureDirectInstallFileSafe(pendingPath);
            // Overwrite is true, so a .new file left by an earlier failed install is replaced.
            File.Copy(sourcePath, pendingPath, true);
            // File.Move does not replace an existing file, so the old executable is deleted first;
            // between the delete and the move the final name is briefly absent.
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);
            File.Move(pendingPath, destinationPath);
        }

        /// <summary>
        /// Builds a RuntimeSnapshot from Current\LIVE_METRICS.json. A missing file or any read or
        /// parse error yields a snapshot whose fields stay empty. Each key is read on its own, so a
        /// file with only State fills just that field.
        /// </summary>
        private RuntimeSnapshot ReadRuntimeSnapshot()
        {
            RuntimeSnapshot snapshot = new RuntimeSnapshot();
            string metricsPath = Path.Combine(currentRoot, "LIVE_METRICS.json");
            if (!File.Exists(metricsPath)) return snapshot;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                var values = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(metricsPath, Encoding.UTF8));
                object v;
                if (values != null && values.TryGetValue("State", out v) && v != null) snapshot.State = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                if (values != null && values.TryGetValue("LastUpdate", out v) && v != null) snapshot.LastUpdate = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                if (values != null && values.TryGetValue("SessionDirectory", out v) && v != null) snapshot.SessionDirectory = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                if (values != null && values.TryGetValue("MonitoringStarted", out v) && v != null) snapshot.MonitoringStarted = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { }
            return snapshot;
        }

        /// <summary>
        /// Fields start as empty strings, so readers can test them with IsNullOrWhiteSpace without
        /// a null case.
        /// </summary>
        private sealed class RuntimeSnapshot
        {
            internal string State = string.Empty;
            internal string LastUpdate = string.Empty;
            internal string SessionDirectory = string.Empty;
            internal string MonitoringStarted = string.Empty;
        }

        /// <summary>
        /// Runs the control helper's TaskState operation and reduces its text to Running, Ready,
        /// Disabled, Queued or MISSING. The first substring found in that order wins, so text
        /// containing both Running and Ready gives Running. Unrecognized text is returned trimmed
        /// as-is. A timeout, start failure or non-zero exit gives UNKNOWN.
        /// </summary>
        private string GetTaskState()
        {
            try
            {
                string output = RunControl("TaskState", 15).Trim();
                if (output.IndexOf("Running", StringComparison.OrdinalIgnoreCase) >= 0) return "Running";
                if (output.IndexOf("Ready", StringComparison.OrdinalIgnoreCase) >= 0) return "Ready";
                if (output.IndexOf("Disabled", StringComparison.OrdinalIgnoreCase) >= 0) return "Disabled";
                if (output.IndexOf("Queued", StringComparison.OrdinalIgnoreCase) >= 0) return "Queued";
                if (output.IndexOf("MISSING", StringComparison.OrdinalIgnoreCase) >= 0) return "MISSING";
                return output;
            }
            catch { return "UNKNOWN"; }
        }

        /// <summary>
        /// Exceptions from the helper propagate; PerformForcedCleanupFallback catches them, while
        /// EnsureInstalled lets them end the install.
        /// </summary>
        private void ForceRemoveExactTask()
        {
            RunControl("RemoveExactTask", 30);
        }


        /// <summary>
        /// Never throws. It returns the helper's Diagnostics text, a fixed note when that text is
        /// blank, or the failure message, so the recovery report always gets a section.
        /// </summary>
        private string CollectRestartAndIISDiagnostics()
        {
            try
            {
                string diagnosticOutput = RunControl("Diagnostics", 45);
                if (string.IsNullOrWhiteSpace(diagnosticOutput))
                    return "Integrated post-restart diagnostics returned no data.";
                return diagnosticOutput;
            }
            catch (Exception ex)
            {
                return "Integrated post-restart diagnostics could not be completed: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes RECOVERY_REPORT.txt to Current and copies it into the previous session folder
        /// when that folder passes the ownership checks. It then deletes the stale
        /// LIVE_METRICS.json and marks TASK_STATUS.txt as stopped. Blocking time includes up to 45
        /// seconds of diagnostics.
        /// </summary>
        private void RecoverInterruptedRuntime(RuntimeSnapshot snapshot, string taskState)
        {
            EnsureResultRootSafe(false);
            EnsureDirectResultDirectorySafe(currentRoot, true);
            // One timestamp in round-trip "o" form goes into the report text. The compact
            // yyyyMMdd-HHmmss stamp is used in file names copied into the session.
            string recoveredAt = DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            string metricsPath = Path.Combine(currentRoot, "LIVE_METRICS.json");
            string sessionDirectory = snapshot.SessionDirectory;
            // The snapshot's SessionDirectory is preferred; LATEST_SESSION.txt is read only when
            // the snapshot has none, and a read failure leaves the value blank.
            if (string.IsNullOrWhiteSpace(sessionDirectory))
            {
                try
                {
                    string latestPath = Path.Combine(currentRoot, "LATEST_SESSION.txt");
                    if (File.Exists(latestPath)) sessionDirectory = File.ReadAllText(latestPath, Encoding.UTF8).Trim();
                }
                catch { }
            }
            string validatedSessionDirectory;
            // Anything other than an existing, non-reparse IISMonitor_ folder directly under
            // Sessions becomes empty. The report then shows UNRESOLVED and nothing is written into
            // a session.
            sessionDirectory = TryResolveOwnedSessionPath(sessionDirectory, out validatedSessionDirectory) ? validatedSessionDirectory : string.Empty;

            List<string> lines = new List<string>();
            lines.Add("AI CREATIONS NOW IIS MONITOR 3.0.20 - UNEXPECTED INTERRUPTION RECOVERY");
            lines.Add("=================================================================");
            lines.Add("Detected: " + recoveredAt);
            lines.Add("Previous metric state: " + (string.IsNullOrWhiteSpace(snapshot.State) ? "UNKNOWN" : snapshot.State));
            lines.Add("Last worker heartbeat: " + (string.IsNullOrWhiteSpace(snapshot.LastUpdate) ? "UNAVAILABLE" : snapshot.LastUpdate));
            lines.Add("Scheduled Task state at recovery: " + (string.IsNullOrWhiteSpace(taskState) ? "UNKNOWN" : taskState));
            lines.Add("Recovered state: INTERRUPTED BY WINDOWS RESTART OR UNEXPECTED WORKER TERMINATION");
            lines.Add("Previous session: " + (string.IsNullOrWhiteSpace(sessionDirectory) ? "UNRESOLVED" : sessionDirectory));
            lines.Add("Existing result sessions: PRESERVED");
            lines.Add("IIS sites, pools, bindings, logs, firewall, ports, services, and website files changed: NO");
            lines.Add("Stale Current\\LIVE_METRICS.json removed: YES");
            lines.Add(string.Empty);
            lines.Add(CollectRestartAndIISDiagnostics());

            string recoveryText = string.Join(Environment.NewLine, lines.ToArray()) + Environment.NewLine;
            // The report always goes to Current, even when no session could be resolved; a
            // reparse-point report file throws out of recovery here.
            WriteAllTextRejectingReparse(Path.Combine(currentRoot, "RECOVERY_REPORT.txt"), recoveryText);
            if (!string.IsNullOrWhiteSpace(sessionDirectory))
            {
                try
                {
                    // Overwrite is false. A second recovery within the same second makes this copy
                    // throw, and the catch then also skips the session copy of the report.
                    if (File.Exists(metricsPath))
                        File.Copy(metricsPath, Path.Combine(sessionDirectory, "RECOVERED_LAST_LIVE_METRICS_" + stamp + ".json"), false);
                    WriteAllTextRejectingReparse(Path.Combine(sessionDirectory, "UNEXPECTED_INTERRUPTION_RECOVERY_" + stamp + ".txt"), recoveryText);
                }
                catch { }
            }
            // Deleted only after the copy above, so the last metrics survive inside the session
            // before the Current copy is removed.
            TryDeleteCurrentLiveMetrics();
            WriteStoppedTaskStatus("INTERRUPTED SESSION RECOVERED; TEMPORARY ENGINE READY TO BE RECREATED");
        }

        /// <summary>
        /// Used after a verified stop or removal: deletes the live metrics and records the reason
        /// in TASK_STATUS.txt; neither step throws.
        /// </summary>
        private void ClearCurrentRuntimeState(string reason)
        {
            TryDeleteCurrentLiveMetrics();
            WriteStoppedTaskStatus(reason);
        }

        /// <summary>
        /// Never creates folders and never throws. The file is left alone when it is a reparse
        /// point or when any root check fails.
        /// </summary>
        private void TryDeleteCurrentLiveMetrics()
        {
            try
            {
                EnsureResultRootSafe(false);
                EnsureDirectResultDirectorySafe(currentRoot, false);
                string metricsPath = Path.Combine(currentRoot, "LIVE_METRICS.json");
                if (File.Exists(metricsPath) && (new FileInfo(metricsPath).Attributes & FileAttributes.ReparsePoint) == 0)
                    File.Delete(metricsPath);
            }
            catch { }
        }

        /// <summary>
        /// Replaces Current\TASK_STATUS.txt with a STOPPED status carrying the given reason.
        /// Current is created if missing, and every error is swallowed so status writing cannot
        /// break cleanup.
        /// </summary>
        private void WriteStoppedTaskStatus(string reason)
        {
            try
            {
                EnsureResultRootSafe(false);
                EnsureDirectResultDirectorySafe(currentRoot, true);
                string[] lines = new string[]
                {
                    "AI CREATIONS NOW IIS MONITOR 3.0.20 - RUNTIME STATUS",
                    "=================================================",
                    "State: STOPPED",
                    "Updated: " + DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                    "Reason: " + reason,
                    "Monitoring worker running: NO",
                    "Existing result sessions: PRESERVED",
                    "IIS configuration writes: NONE"
                };
                WriteAllTextRejectingReparse(Path.Combine(currentRoot, "TASK_STATUS.txt"), string.Join(Environment.NewLine, lines) + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Polls every 200 ms for up to 8 seconds, roughly 40 checks, for the engine folder to
        /// disappear after the uninstall script; throws if it is still there.
        /// </summary>
        private void WaitForEngineRemoval()
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(8.0);
            while (Directory.Exists(installRoot) && DateTime.UtcNow < deadline)
                Thread.Sleep(200);
            if (Directory.Exists(installRoot))
            {
                throw new InvalidOperationException("The exact temporary engine folder did not finish removing within 8 seconds. Close the application again to retry its integrated automatic cleanup.");
            }
        }

        /// <summary>
        /// Returns the helper's SiteNames output trimmed; failures and timeouts after 30 seconds
        /// propagate from RunProcess.
        /// </summary>
        internal string GetIISSiteNames()
        {
            return RunControl("SiteNames", 30).Trim();
        }


        /// <summary>
        /// Same pattern as GetIISSiteNames with the SiteProfiles operation and a 45-second limit;
        /// the JSON text is passed through unparsed.
        /// </summary>
        internal string GetIISSiteProfilesJson()
        {
            return RunControl("SiteProfiles", 45).Trim();
        }


        /// <summary>
        /// Serializes the selected site names to a JSON array and passes it Base64-encoded, so only
        /// letters, digits, plus, slash and equals signs reach the command line. A null selection
        /// becomes [], and the hour count is formatted with invariant digits.
        /// </summary>
        internal string Start(int hours, IEnumerable<string> selectedSites)
        {
            InstalledApplication.DemandAccess();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(selectedSites == null ? new string[0] : selectedSites.ToArray());
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            return RunPowerShellFile(Path.Combine(installRoot, "Start-Monitor.ps1"), "-DurationHours " + hours.ToString(System.Globalization.CultureInfo.InvariantCulture) + " -SelectedSitesBase64 " + ArgumentQuote(base64), 60);
        }

        /// <summary>
        /// Returns a session path only while the task reports Running. It tries the live snapshot's
        /// SessionDirectory, then LATEST_SESSION.txt, and each candidate must pass
        /// TryResolveOwnedSessionPath. Otherwise it returns an empty string.
        /// </summary>
        internal string GetActiveSessionPath()
        {
            // Revision E never returns a stale pointer as the currently running
            // session. The Scheduled Task must be running before a session path
            // is returned.
            if (!IsTaskRunning()) return string.Empty;
            RuntimeSnapshot snapshot = ReadRuntimeSnapshot();
            string ownedPath;
            if (TryResolveOwnedSessionPath(snapshot.SessionDirectory, out ownedPath)) return ownedPath;
            try
            {
                string latestPath = Path.Combine(currentRoot, "LATEST_SESSION.txt");
                if (File.Exists(latestPath))
                {
                    // Surrounding whitespace and double quotes are stripped before validation, so
                    // a quoted path in the pointer file still resolves.
                    string candidate = File.ReadAllText(latestPath, Encoding.UTF8).Trim().Trim('"');
                    if (TryResolveOwnedSessionPath(candidate, out ownedPath)) return ownedPath;
                }
            }
            catch { }
            return string.Empty;
        }


        /// <summary>
        /// With createIfMissing false this only verifies; either way the root must exist and must
        /// not itself be a reparse point. Trailing separators are trimmed so the full path compares
        /// equal in the callers.
        /// </summary>
        private void EnsureResultRootSafe(bool createIfMissing)
        {
            // The monitor-owned Desktop result root is created directly by Revision E.
            string rootPath = Path.GetFullPath(resultRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (createIfMissing) Directory.CreateDirectory(rootPath);
            if (!Directory.Exists(rootPath))
                throw new DirectoryNotFoundException("The monitor-owned result root does not exist: " + rootPath);
            DirectoryInfo info = new DirectoryInfo(rootPath);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Safety check refused a reparse-point monitor result root: " + rootPath);
        }

        /// <summary>
        /// Checks each level of CommonApplicationData\IISMonitor3\Engine: each must exist and not
        /// be a reparse point. installRoot must resolve to exactly that path, compared
        /// case-insensitively. The engine tree is scanned in full on every call, and Extract and
        /// EnsureDirectInstallFileSafe call this repeatedly during one install.
        /// </summary>
        private void EnsureInstallRootSafe(bool createIfMissing)
        {
            ProductPaths.EnsureRoot();
            string commonApp = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string productRoot = Path.GetFullPath(Path.Combine(commonApp, "IISMonitor3")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string expectedEngineRoot = Path.GetFullPath(Path.Combine(productRoot, "Engine")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string engineRootPath = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A different installRoot throws before any folder is created, so nothing is written
            // at an unexpected location.
            if (!string.Equals(engineRootPath, expectedEngineRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Install safety refused an unexpected temporary engine path: " + engineRootPath);
            if (!Directory.Exists(commonApp))
                throw new DirectoryNotFoundException("Install safety could not locate the Windows common application-data folder.");
            if ((new DirectoryInfo(commonApp).Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Install safety refused a reparse-point common application-data folder.");
            if (createIfMissing) Directory.CreateDirectory(productRoot);
            if (!Directory.Exists(productRoot))
                throw new DirectoryNotFoundException("Install safety could not create the product application-data folder.");
            if ((new DirectoryInfo(productRoot).Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Install safety refused a reparse-point temporary engine parent.");
            if (createIfMissing) Directory.CreateDirectory(engineRootPath);
            if (!Directory.Exists(engineRootPath))
                throw new DirectoryNotFoundException("The temporary monitor engine folder does not exist: " + engineRootPath);
            DirectoryInfo engineInfo = new DirectoryInfo(engineRootPath);
            if ((engineInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Install safety refused a reparse-point temporary engine folder.");
            EnsureNoReparsePoints(engineInfo);
            ProductPaths.MakeVisible(engineInfo);
        }

        /// <summary>
        /// Allows only paths whose parent is exactly the engine folder. A missing file passes; an
        /// existing file must not be a reparse point. For example, Engine\Config\settings.json
        /// would be refused here.
        /// </summary>
        private void EnsureDirectInstallFileSafe(string path)
        {
            EnsureInstallRootSafe(false);
            string root = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path);
            if (!string.Equals(Path.GetDirectoryName(fullPath), root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Install safety refused a file outside the direct temporary engine folder: " + fullPath);
            if (File.Exists(fullPath) && (new FileInfo(fullPath).Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Install safety refused a reparse-point temporary engine file: " + fullPath);
        }

        /// <summary>
        /// Accepts only a direct child of the result root. The Sessions folder passes, but a folder
        /// inside Sessions is refused. The check runs before creation, and the directory must exist
        /// and not be a reparse point afterwards.
        /// </summary>
        private void EnsureDirectResultDirectorySafe(string path, bool createIfMissing)
        {
            EnsureResultRootSafe(createIfMissing);
            string resultPath = Path.GetFullPath(resultRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string parent = Path.GetDirectoryName(fullPath);
            if (!string.Equals(parent, resultPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Safety check refused a directory outside the direct monitor result root: " + fullPath);
            if (createIfMissing) Directory.CreateDirectory(fullPath);
            if (!Directory.Exists(fullPath))
                throw new DirectoryNotFoundException("The monitor-owned directory does not exist: " + fullPath);
            if ((new DirectoryInfo(fullPath).Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Safety check refused a reparse-point monitor directory: " + fullPath);
        }

        /// <summary>
        /// Only an already existing target is checked. The write uses Encoding.UTF8, so the file
        /// starts with a UTF-8 byte order mark.
        /// </summary>
        private static void WriteAllTextRejectingReparse(string path, string content)
        {
            if (File.Exists(path) && (new FileInfo(path).Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Safety check refused a reparse-point result file: " + path);
            File.WriteAllText(path, content, Encoding.UTF8);
        }

        /// <summary>
        /// Never throws. Returns true with the normalized path only when the candidate, stripped of
        /// quotes and trailing separators, sits directly in Sessions, starts with IISMonitor_ and
        /// exists. Neither it nor Sessions may be a reparse point; for example
        /// Sessions\IISMonitor_A\ yields Sessions\IISMonitor_A.
        /// </summary>
        private bool TryResolveOwnedSessionPath(string candidate, out string validated)
        {
            validated = string.Empty;
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            try
            {
                EnsureResultRootSafe(false);
                string sessionsPath = Path.GetFullPath(Path.Combine(resultRoot, "Sessions")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                EnsureDirectResultDirectorySafe(sessionsPath, false);
                string fullPath = Path.GetFullPath(candidate.Trim().Trim('"'));
                string normalized = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string parent = Path.GetDirectoryName(normalized) ?? string.Empty;
                if (!string.Equals(parent, sessionsPath, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (!Path.GetFileName(normalized).StartsWith("IISMonitor_", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (!Directory.Exists(normalized)) return false;
                if ((new DirectoryInfo(sessionsPath).Attributes & FileAttributes.ReparsePoint) != 0) return false;
                if ((new DirectoryInfo(normalized).Attributes & FileAttributes.ReparsePoint) != 0) return false;
                validated = normalized;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Validates every requested path first and deletes only after all pass, so one bad path
        /// refuses the whole request. Sessions can be deleted only when the task state allows
        /// installs; ZIP packages in Packages can go at any state. Returns the removed count and
        /// the remaining Desktop total.
        /// </summary>
        internal string DeleteMonitorStorageItems(IEnumerable<string> paths)
        {
            EnsureResultRootSafe(false);
            // Only the primary separator is trimmed here, matching what Path.GetDirectoryName
            // returns for the parent comparisons below.
            string sessionsPath = Path.GetFullPath(Path.Combine(resultRoot, "Sessions")).TrimEnd(Path.DirectorySeparatorChar);
            string packagesPath = Path.GetFullPath(Path.Combine(resultRoot, "Packages")).TrimEnd(Path.DirectorySeparatorChar);
            foreach (string managedRoot in new[] { sessionsPath, packagesPath })
            {
                if (Directory.Exists(managedRoot) && (new DirectoryInfo(managedRoot).Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Safety check refused a reparse-point monitor storage root: " + managedRoot);
            }
            string taskState = GetTaskState();
            // The state is captured once for the validation loop and checked again just before
            // deletion.
            bool canDeleteSessions = RuntimeRecoveryRules.CanInstallForTaskState(taskState);
            List<string> deleted = new List<string>();
            List<string> validated = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawPath in paths ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(rawPath)) continue;
                string fullPath = Path.GetFullPath(rawPath);
                // Paths are compared after GetFullPath and without case, so repeated or
                // differently cased entries are processed once.
                if (!seen.Add(fullPath)) continue;
                string parent = Path.GetDirectoryName(fullPath) ?? string.Empty;
                // A session is a direct child of Sessions named IISMonitor_*, and a package is a
                // direct child of Packages ending in .zip. The type is decided by location and
                // name before checking what actually exists there.
                bool isSession = string.Equals(parent, sessionsPath, StringComparison.OrdinalIgnoreCase) &&
                                 Path.GetFileName(fullPath).StartsWith("IISMonitor_", StringComparison.OrdinalIgnoreCase);
                bool isPackage = string.Equals(parent, packagesPath, StringComparison.OrdinalIgnoreCase) &&
                                 fullPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                if (!isSession && !isPackage)
                    throw new InvalidOperationException("Safety check refused a path outside the monitor-owned Sessions and Packages folders: " + fullPath);
                if (isSession && !canDeleteSessions)
                    throw new InvalidOperationException("Session deletion was blocked because the monitor task state is '" + taskState + "'. Stop & Finalize first. ZIP packages may still be removed while the task is active or indeterminate.");
                // A path that exists as neither directory nor file is skipped silently and does
                // not appear in the removed count.
                if (Directory.Exists(fullPath))
                {
                    DirectoryInfo directory = new DirectoryInfo(fullPath);
                    EnsureNoReparsePoints(directory);
                    validated.Add(fullPath);
                }
                else if (File.Exists(fullPath))
                {
                    FileInfo file = new FileInfo(fullPath);
                    if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidOperationException("Safety check refused a reparse-point package: " + fullPath);
                    validated.Add(fullPath);
                }
            }

            // Revalidate the whole selection immediately before the first mutation.
            // A newly started task or recovery transition blocks session deletion,
            // while packages may still be removed.
            if (validated.Any(path => Directory.Exists(path)) &&
                !RuntimeRecoveryRules.CanInstallForTaskState(GetTaskState()))
                throw new InvalidOperationException("Session deletion was blocked because the monitor task became active or indeterminate during final safety verification. No selected item was deleted.");
            // The roots are checked again right before the first delete so a folder swapped for a
            // reparse point after validation is caught.
            EnsureResultRootSafe(false);
            EnsureDirectResultDirectorySafe(sessionsPath, false);
            EnsureDirectResultDirectorySafe(packagesPath, false);

            // Deletion stops at the first exception; items already removed stay removed.
            foreach (string path in validated)
            {
                if (Directory.Exists(path))
                {
                    DirectoryInfo directory = new DirectoryInfo(path);
                    EnsureNoReparsePoints(directory);
                    // Each tree is rescanned for reparse points immediately before its recursive
                    // delete.
                    directory.Delete(true);
                    deleted.Add(directory.Name);
                }
                else if (File.Exists(path))
                {
                    FileInfo file = new FileInfo(path);
                    file.Delete();
                    deleted.Add(file.Name);
                }
            }

            // When the task is idle and LATEST_SESSION.txt names a folder that no longer exists,
            // the listed Current files are deleted so views of the latest session do not point at
            // removed data. Any error here is swallowed.
            if (RuntimeRecoveryRules.CanInstallForTaskState(GetTaskState()))
            {
                string latestPath = Path.Combine(currentRoot, "LATEST_SESSION.txt");
                try
                {
                    if (File.Exists(latestPath) && !Directory.Exists(File.ReadAllText(latestPath, Encoding.UTF8).Trim()))
                    {
                        foreach (string name in new[] { "LATEST_SESSION.txt", "LIVE_METRICS.json", "LIVE_DASHBOARD.txt", "SUMMARY.txt", "FIELD_CAPABILITIES.txt", "STORAGE_STATUS.txt", "RUN_RESULT.json" })
                        {
                            string current = Path.Combine(currentRoot, name);
                            if (File.Exists(current)) File.Delete(current);
                        }
                    }
                }
                catch { }
            }
            // The count uses N0 in the current culture, so 1234 shows as 1,234 in an English
            // culture.
            return deleted.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " item(s) removed. Remaining retained Desktop results: " + FormatOwnedStorageBytes();
        }

        /// <summary>
        /// Walks the tree with an explicit stack rather than recursion and throws on the first
        /// reparse point found: the root, any file, or any subfolder. The walk never enters a
        /// reparse-point folder.
        /// </summary>
        private static void EnsureNoReparsePoints(DirectoryInfo root)
        {
            Stack<DirectoryInfo> pending = new Stack<DirectoryInfo>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                DirectoryInfo current = pending.Pop();
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Safety check refused a reparse-point folder inside the selected run: " + current.FullName);
                foreach (FileInfo file in current.GetFiles())
                {
                    if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidOperationException("Safety check refused a reparse-point file inside the selected run: " + file.FullName);
                }
                foreach (DirectoryInfo child in current.GetDirectories())
                {
                    if ((child.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidOperationException("Safety check refused a reparse-point folder inside the selected run: " + child.FullName);
                    pending.Push(child);
                }
            }
        }

        /// <summary>
        /// Measures the whole result root and scales by 1024 up to GB. For example 1,572,864 bytes
        /// becomes 1,536 KB and then 1.50 MB. Any failure, including the entry or time budget,
        /// returns the UNAVAILABLE text instead of throwing.
        /// </summary>
        private string FormatOwnedStorageBytes()
        {
            long bytes;
            try
            {
                EnsureResultRootSafe(false);
                bytes = GetDirectoryBytesStrict(resultRoot);
            }
            catch { return "UNAVAILABLE (SAFETY CHECK)"; }
            string[] suffixes = { "B", "KB", "MB", "GB" };
            double value = bytes;
            int suffixIndex = 0;
            while (value >= 1024.0 && suffixIndex < suffixes.Length - 1)
            {
                value /= 1024.0;
                suffixIndex++;
            }
            // Plain bytes use N0 with no decimals; larger units use N2.
            return value.ToString(suffixIndex == 0 ? "N0" : "N2", System.Globalization.CultureInfo.CurrentCulture) + " " + suffixes[suffixIndex];
        }

        /// <summary>
        /// Returns at once when the engine folder is absent and the task is MISSING. Otherwise it
        /// runs StopAndRemove and throws unless the output is free of warning words and removal is
        /// confirmed.
        /// </summary>
        internal void CleanupForInstaller()
        {
            string state = GetTaskState();
            ProductPaths.AssertNotReparse(installRoot);
            if (!Directory.Exists(installRoot) && string.Equals(state, "MISSING", StringComparison.OrdinalIgnoreCase)) return;
            string cleanup = StopAndRemove();
            // A successful forced fallback returns text starting FORCED_FALLBACK_INCOMPLETE and
            // leaves engineRemovalIncomplete true, so it still blocks the installer here.
            if (engineRemovalIncomplete || cleanup.IndexOf("INCOMPLETE", StringComparison.OrdinalIgnoreCase) >= 0 || cleanup.IndexOf("WARNING", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                throw new InvalidOperationException("Monitoring cleanup needs attention; installation changes have been blocked. " + cleanup);
            }
            // Verified again after StopAndRemove, because a repeated call may return without
            // running any removal.
            if (!string.Equals(GetTaskState(), "MISSING", StringComparison.OrdinalIgnoreCase) || Directory.Exists(installRoot))
                throw new InvalidOperationException("The monitoring worker and its temporary engine could not be confirmed stopped and removed.");
        }

        /// <summary>
        /// Runs only the stop script with a 45-second limit; the engine files and the flags are
        /// left as they are.
        /// </summary>
        internal string Stop()
        {
            return RunPowerShellFile(Path.Combine(installRoot, "Stop-Monitor.ps1"), string.Empty, 45);
        }

        /// <summary>
        /// Runs the stop script, then the uninstall script, then verifies the task is gone. Any
        /// failure in removal or verification switches to PerformForcedCleanupFallback. On success
        /// it returns the two script outputs joined by "|" and records the outcome in the flags.
        /// </summary>
        internal string StopAndRemove()
        {
            // A repeated call after verified removal does not run the scripts again; an earlier
            // incomplete result is reported again instead of being cleared.
            if (engineRemoved)
            {
                if (engineRemovalIncomplete) return "ENGINE_ALREADY_REMOVED|FORCED_FALLBACK_INCOMPLETE";
                ClearCurrentRuntimeState("NORMAL CLEANUP VERIFIED; TEMPORARY ENGINE ALREADY REMOVED");
                return "ENGINE_ALREADY_REMOVED_NORMAL_CLEANUP_VERIFIED";
            }
            string uninstallScript = Path.Combine(installRoot, "Uninstall-Engine.ps1");
            // Without the uninstall script there is no graceful path, so the fallback runs before
            // any stop attempt.
            if (!File.Exists(uninstallScript))
            {
                return PerformForcedCleanupFallback("The automatic-removal control script was missing, so graceful finalization and cleanup could not be verified.");
            }
            string stopOutput = string.Empty;
            // A missing stop script or a failed stop is passed to the uninstall script as
            // -PriorStopFailed, and the stop error text is kept in the output.
            bool priorStopFailed = false;
            string stopPath = Path.Combine(installRoot, "Stop-Monitor.ps1");
            try
            {
                if (File.Exists(stopPath))
                {
                    stopOutput = RunPowerShellFile(stopPath, string.Empty, 45);
                }
                else
                {
                    stopOutput = "STOP_WARNING:Stop-Monitor.ps1 was missing; graceful finalization could not be verified.";
                    priorStopFailed = true;
                }
            }
            catch (Exception ex)
            {
                stopOutput = "STOP_WARNING:" + ex.Message;
                priorStopFailed = true;
            }

            string removeOutput;
            try
            {
                // The uninstall script gets 15 seconds, then WaitForEngineRemoval allows up to 8
                // more for the folder to vanish; either failure leads to the fallback.
                removeOutput = RunPowerShellFile(uninstallScript, priorStopFailed ? "-PriorStopFailed" : string.Empty, 15);
                WaitForEngineRemoval();
            }
            catch (Exception removeError)
            {
                return PerformForcedCleanupFallback("The bounded automatic-removal control failed or timed out: " + removeError.Message);
            }
            // Script success alone is not trusted; the task must now read MISSING, or the fallback
            // runs.
            string verifiedTaskState = GetTaskState();
            if (!string.Equals(verifiedTaskState, "MISSING", StringComparison.OrdinalIgnoreCase))
            {
                return PerformForcedCleanupFallback("The automatic-removal control returned, but absence of the exact monitor task could not be verified (" + verifiedTaskState + ").");
            }
            // WARNING, INCOMPLETE or FORCED in the stop output, or INCOMPLETE or FORCED in the
            // uninstall output, marks the removal as needing attention.
            bool incompleteOrForced = stopOutput.IndexOf("WARNING", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                      stopOutput.IndexOf("INCOMPLETE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                      stopOutput.IndexOf("FORCED", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                      removeOutput.IndexOf("INCOMPLETE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                      removeOutput.IndexOf("FORCED", StringComparison.OrdinalIgnoreCase) >= 0;
            ClearCurrentRuntimeState(incompleteOrForced
                ? "TEMPORARY ENGINE REMOVED; SESSION FINALIZATION REQUIRES ATTENTION"
                : "NORMAL CLEANUP VERIFIED; MONITOR STOPPED AND TEMPORARY ENGINE REMOVED");
            engineRemoved = true;
            engineRemovalIncomplete = incompleteOrForced;
            return stopOutput + "|" + removeOutput;
        }

        /// <summary>
        /// Sets the incomplete flag first so it stays set if anything below throws. It writes a
        /// marker into the latest session, force-removes the task, then deletes the engine folder
        /// with retries. Only when the task reads MISSING and the folder is gone does it return;
        /// otherwise it writes a status file and throws.
        /// </summary>
        private string PerformForcedCleanupFallback(string reason)
        {
            engineRemovalIncomplete = true;
            WriteForcedFallbackMarker(reason);
            string taskRemoval;
            try
            {
                ForceRemoveExactTask();
                taskRemoval = "EXACT_TASK_AND_WORKER_FALLBACK_COMPLETED";
            }
            catch (Exception taskCleanupException)
            {
                taskRemoval = "EXACT_TASK_FALLBACK_WARNING:" + taskCleanupException.Message;
            }
            string folderRemoval;
            try
            {
                RemoveExactEngineFolderFallback();
                folderRemoval = Directory.Exists(installRoot) ? "ENGINE_FOLDER_STILL_PRESENT" : "ENGINE_FOLDER_REMOVED";
            }
            catch (Exception folderCleanupException)
            {
                folderRemoval = "ENGINE_FOLDER_REMOVAL_WARNING:" + folderCleanupException.Message;
            }
            // Success is decided from the file system and a fresh task query, not from the two
            // attempt strings, which are only reported.
            bool engineFolderRemoved = !Directory.Exists(installRoot);
            string verifiedTaskState = GetTaskState();
            bool taskRemoved = string.Equals(verifiedTaskState, "MISSING", StringComparison.OrdinalIgnoreCase);

            // Preserve explicit attention after a forced fallback even when the
            // bounded recovery can fully remove the engine afterward.
            bool completeCleanupVerified = taskRemoved && engineFolderRemoved;
            // engineRemoved follows the verified result, so a failed fallback leaves later
            // StopAndRemove calls free to retry.
            engineRemoved = completeCleanupVerified;
            if (completeCleanupVerified)
            {
                ClearCurrentRuntimeState("FORCED CLEANUP FALLBACK USED; SESSION FINALIZATION REQUIRES ATTENTION");
            }
            else
            {
                WriteCleanupFallbackStatus(verifiedTaskState, engineFolderRemoved);
                throw new InvalidOperationException("The bounded cleanup fallback could not verify that both the exact monitor task and temporary engine folder were removed. The application will remain open so cleanup can be retried. " + taskRemoval + "|" + folderRemoval + "|TASK_STATE=" + verifiedTaskState);
            }
            return "FORCED_FALLBACK_INCOMPLETE|" + taskRemoval + "|" + folderRemoval + "|TASK_STATE=" + verifiedTaskState;
        }

        /// <summary>
        /// Writes a STOP REQUESTED status recording the task state and whether the folder was
        /// removed; every error is swallowed.
        /// </summary>
        private void WriteCleanupFallbackStatus(string taskState, bool folderRemoved)
        {
            try
            {
                EnsureResultRootSafe(false);
                EnsureDirectResultDirectorySafe(currentRoot, true);
                string[] lines = new string[]
                {
                    "AI CREATIONS NOW IIS MONITOR 3.0.20 - RUNTIME STATUS",
                    "=================================================",
                    "State: STOP REQUESTED",
                    "Updated: " + DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                    "Reason: FORCED CLEANUP FALLBACK COULD NOT VERIFY COMPLETE REMOVAL",
                    "Scheduled task state: " + (string.IsNullOrWhiteSpace(taskState) ? "UNKNOWN" : taskState),
                    "Temporary engine folder removed: " + (folderRemoved ? "YES" : "NO"),
                    "Monitoring worker running: UNVERIFIED",
                    "Existing result sessions: PRESERVED",
                    "IIS configuration writes: NONE"
                };
                WriteAllTextRejectingReparse(Path.Combine(currentRoot, "TASK_STATUS.txt"), string.Join(Environment.NewLine, lines) + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Recomputes the expected engine path on its own and refuses any other installRoot or a
        /// reparse-point parent. It then retries the recursive delete every 200 ms for up to 8
        /// seconds. If the folder remains, it throws an IOException holding the last delete error.
        /// </summary>
        private void RemoveExactEngineFolderFallback()
        {
            ProductPaths.AssertNotReparse(Path.GetDirectoryName(ProductPaths.Root));
            string programData = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string productRoot = Path.GetFullPath(Path.Combine(programData, "IISMonitor3")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string expectedEngineRoot = Path.GetFullPath(Path.Combine(productRoot, "Engine")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string engineRootPath = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(engineRootPath, expectedEngineRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The bounded fallback refused an unexpected engine path: " + engineRootPath);
            if (Directory.Exists(productRoot) && (new DirectoryInfo(productRoot).Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("The bounded fallback refused a reparse-point engine parent.");
            if (Directory.Exists(engineRootPath)) EnsureNoReparsePoints(new DirectoryInfo(engineRootPath));
            DateTime deadline = DateTime.UtcNow.AddSeconds(8.0);
            Exception lastDeleteException = null;
            while (Directory.Exists(engineRootPath) && DateTime.UtcNow < deadline)
            {
                try
                {
                    DirectoryInfo directory = new DirectoryInfo(engineRootPath);
                    // The tree is rescanned on every attempt because its contents can change
                    // between retries.
                    EnsureNoReparsePoints(directory);
                    directory.Delete(true);
                    lastDeleteException = null;
                }
                catch (Exception ex)
                {
                    lastDeleteException = ex;
                    Thread.Sleep(200);
                }
            }
            if (Directory.Exists(engineRootPath))
                throw new IOException("The exact temporary engine folder remained after the bounded fallback.", lastDeleteException);
        }

        /// <summary>
        /// Writes FORCED_STOP_INCOMPLETE.txt only into a validated session that already has
        /// INITIALIZATION_TRACE.txt; a missing pointer, invalid path or missing trace file returns
        /// silently, and errors are swallowed.
        /// </summary>
        private void WriteForcedFallbackMarker(string reason)
        {
            try
            {
                string latestPath = Path.Combine(currentRoot, "LATEST_SESSION.txt");
                if (!File.Exists(latestPath)) return;
                string sessionDirectory;
                if (!TryResolveOwnedSessionPath(File.ReadAllText(latestPath, Encoding.UTF8).Trim().Trim('"'), out sessionDirectory)) return;
                string tracePath = Path.Combine(sessionDirectory, "INITIALIZATION_TRACE.txt");
                if (!File.Exists(tracePath) || (new FileInfo(tracePath).Attributes & FileAttributes.ReparsePoint) != 0) return;
                string[] marker = new string[]
                {
                    "AI CREATIONS NOW IIS MONITOR 3.0.20 - FORCED STOP / INCOMPLETE FINALIZATION",
                    "=====================================================================",
                    "Time: " + DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                    reason,
                    "Treat this session as incomplete. Existing IIS logs and IIS configuration were not changed."
                };
                WriteAllTextRejectingReparse(Path.Combine(sessionDirectory, "FORCED_STOP_INCOMPLETE.txt"), string.Join(Environment.NewLine, marker) + Environment.NewLine);
            }
            catch { }
        }

        internal string PackageLatest()
        {
            // ZIP creation measures and stages one monitor-owned ZIP at a time.
            // Keep manual invocations serial so parallel clicks cannot be mistaken
            // for a transient sizing condition caused by sibling activity.
            using (Mutex packageLock = new Mutex(false, @"Global\CynoVan_IISMonitor_3_PackageLatest"))
            {
                // WaitOne(0) does not wait, so a second caller fails at once instead of queueing;
                // an abandoned mutex counts as acquired.
                bool acquired = false;
                try
                {
                    try { acquired = packageLock.WaitOne(0, false); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired)
                        throw new InvalidOperationException("Another Package Latest operation is already running. Wait for it to finish, then retry.");
                    return PackageLatestCore();
                }
                finally { if (acquired) packageLock.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Packages the session named in LATEST_SESSION.txt into Packages under the storage
        /// ceiling. It stages a bounded temporary ZIP and measures storage again without it. The
        /// ZIP is admitted only if it fits, with a check of the total after the move; any failure
        /// removes the new file.
        /// </summary>
        private string PackageLatestCore()
        {
            EnsureResultRootSafe(false);
            string taskState = GetTaskState();
            if (!RuntimeRecoveryRules.CanInstallForTaskState(taskState))
                throw new InvalidOperationException("Package Latest was blocked because the monitor task state is '" + taskState + "'. Stop & Finalize first; an active or indeterminate session is never archived while it may still be changing.");
            string latestPath = Path.Combine(currentRoot, "LATEST_SESSION.txt");
            // LATEST_SESSION.txt must exist; its content is then validated as an owned session
            // folder.
            if (!File.Exists(latestPath)) throw new InvalidOperationException("No completed monitoring session is available yet.");
            string sessionsPath = Path.GetFullPath(Path.Combine(resultRoot, "Sessions")).TrimEnd(Path.DirectorySeparatorChar);
            string packagesPath = Path.GetFullPath(Path.Combine(resultRoot, "Packages")).TrimEnd(Path.DirectorySeparatorChar);
            EnsureDirectResultDirectorySafe(sessionsPath, false);
            EnsureDirectResultDirectorySafe(packagesPath, false);
            string sessionDirectory;
            string selectedPath = File.ReadAllText(latestPath, Encoding.UTF8).Trim().Trim('"');
            if (!TryResolveOwnedSessionPath(selectedPath, out sessionDirectory))
                throw new InvalidOperationException("Safety check refused to package an invalid, missing, or reparse-point session path outside the direct monitor-owned Sessions folder.");
            // Both folders were already confirmed to exist by the checks above, so these calls do
            // not change anything.
            Directory.CreateDirectory(sessionsPath);
            Directory.CreateDirectory(packagesPath);
            EnsureNoReparsePoints(new DirectoryInfo(sessionDirectory));

            // Stale staging files older than one hour are removed before measuring so they do not
            // use up the allowance.
            CleanupStalePackageStagingFiles();
            long retainedBefore = GetMonitorOwnedStorageBytes(sessionsPath, packagesPath, null);
            if (retainedBefore >= ResultsStorageCeilingBytes)
                throw new InvalidOperationException("Package Latest was blocked before ZIP creation because retained monitor-owned storage already uses " + FormatStorageMB(retainedBefore) + " of the 1,000 MB ceiling. No existing result was changed. Use Manage Monitor Logs to remove only items you select, then retry.");
            // The remaining space becomes the staging limit. For example, 900 MiB retained
            // (943,718,400 bytes) leaves 104,857,600 bytes.
            long stagingAllowance = checked(ResultsStorageCeilingBytes - retainedBefore);
            // The name holds the process id and a 32-hex-digit GUID, the form
            // CleanupStalePackageStagingFiles matches, and it sits at the top of the result root
            // where storage measurement counts it.
            string tempZip = Path.Combine(resultRoot, ".PackageLatest-" + Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".tmp");
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
            // The ZIP name is the session folder name plus a millisecond stamp, so two packages of
            // the same session in one second still differ.
            string destinationZip = Path.Combine(packagesPath, Path.GetFileName(sessionDirectory) + "_" + stamp + ".zip");
            bool destinationCreated = false;
            try
            {
                CreateBoundedZipFromDirectory(sessionDirectory, tempZip, stagingAllowance);
                long zipBytes = new FileInfo(tempZip).Length;
                // ZIP creation can take time, so the task state is checked again before the
                // candidate is admitted.
                taskState = GetTaskState();
                if (!RuntimeRecoveryRules.CanInstallForTaskState(taskState))
                    throw new InvalidOperationException("Package Latest stopped before admission because the monitor task became '" + taskState + "'. The temporary candidate will be removed.");
                // The staging file is excluded here and its size is added back through zipBytes,
                // so it is counted exactly once.
                long retainedAfterStaging = GetMonitorOwnedStorageBytes(sessionsPath, packagesPath, tempZip);
                if (!PackageCandidateFits(retainedAfterStaging, zipBytes, ResultsStorageCeilingBytes))
                    throw new InvalidOperationException("Package Latest was blocked because the new ZIP (" + FormatStorageMB(zipBytes) + ") plus all other retained monitor-owned files (" + FormatStorageMB(retainedAfterStaging) + ") would exceed the 1,000 MB ceiling. No existing result was changed.");
                // File.Move fails if a ZIP with this name already exists, and the catch then
                // removes the staging file.
                File.Move(tempZip, destinationZip);
                destinationCreated = true;
                // The total is measured again after the move; reaching exactly the ceiling is
                // allowed, and only a larger total rolls back the new ZIP.
                long retainedAfterAdmission = GetMonitorOwnedStorageBytes(sessionsPath, packagesPath, null);
                if (retainedAfterAdmission > ResultsStorageCeilingBytes)
                    throw new InvalidOperationException("The retained-storage total changed while Package Latest was running and reached " + FormatStorageMB(retainedAfterAdmission) + ", above the 1,000 MB ceiling.");
                return destinationZip;
            }
            catch (Exception packageFailure)
            {
                // Rollback deletes only the new ZIP and the staging file; prior sessions and
                // packages are never touched.
                Exception rollbackFailure = null;
                try
                {
                    if (destinationCreated && File.Exists(destinationZip)) File.Delete(destinationZip);
                    if (File.Exists(tempZip)) File.Delete(tempZip);
                }
                catch (Exception cleanupFailure) { rollbackFailure = cleanupFailure; }
                // If a new file remains or cleanup threw, an IOException names the leftover path
                // and carries both the original and rollback errors.
                if ((destinationCreated && File.Exists(destinationZip)) || File.Exists(tempZip) || rollbackFailure != null)
                    throw new IOException("Package Latest failed and could not remove its own new temporary/package file. No prior session or package was deleted. Exact new path: " + (destinationCreated ? destinationZip : tempZip), new AggregateException(packageFailure, rollbackFailure ?? new IOException("The new file still exists after rollback.")));
                if (destinationCreated)
                    throw new InvalidOperationException(packageFailure.Message + " The newly created ZIP was rolled back; all prior sessions and packages remain unchanged.", packageFailure);
                // When no ZIP was admitted, the original exception is rethrown with its stack
                // trace.
                throw;
            }
        }

        /// <summary>
        /// Sums Sessions, Packages, Current, the engine folder and top-level .PackageLatest-*.tmp
        /// files, skipping the one staging path given. Each part uses the strict walk, so a reparse
        /// point or a budget overrun throws. The additions are checked, so an overflow throws
        /// instead of wrapping.
        /// </summary>
        private long GetMonitorOwnedStorageBytes(string sessionsRoot, string packagesRoot, string excludedStagingPath)
        {
            EnsureResultRootSafe(false);
            EnsureDirectResultDirectorySafe(sessionsRoot, false);
            EnsureDirectResultDirectorySafe(packagesRoot, false);
            EnsureDirectResultDirectorySafe(currentRoot, false);
            long total = checked(GetDirectoryBytesStrict(sessionsRoot)
                                + GetDirectoryBytesStrict(packagesRoot)
                                + GetDirectoryBytesStrict(currentRoot)
                                + GetDirectoryBytesStrict(installRoot));
            if (Directory.Exists(resultRoot))
            {
                string excluded = string.IsNullOrWhiteSpace(excludedStagingPath) ? string.Empty : Path.GetFullPath(excludedStagingPath);
                foreach (FileInfo file in new DirectoryInfo(resultRoot).GetFiles(".PackageLatest-*.tmp"))
                {
                    if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidOperationException("Package storage measurement refused a reparse-point staging file: " + file.FullName);
                    if (!string.IsNullOrWhiteSpace(excluded) && string.Equals(Path.GetFullPath(file.FullName), excluded, StringComparison.OrdinalIgnoreCase))
                        continue;
                    total = checked(total + file.Length);
                }
            }
            return total;
        }

        /// <summary>
        /// Deletes staging files whose names match the exact process-id and GUID pattern and whose
        /// last write is over one hour old. Files not matching the pattern are ignored. A matching
        /// reparse point throws.
        /// </summary>
        private void CleanupStalePackageStagingFiles()
        {
            EnsureResultRootSafe(false);
            if (!Directory.Exists(resultRoot)) return;
            DateTime cutoffUtc = DateTime.UtcNow.AddHours(-1.0);
            foreach (FileInfo file in new DirectoryInfo(resultRoot).GetFiles(".PackageLatest-*.tmp"))
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(file.Name, @"^\.PackageLatest-[0-9]+-[0-9a-f]{32}\.tmp$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    continue;
                if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Package Latest refused a reparse-point staging file: " + file.FullName);
                if (file.LastWriteTimeUtc < cutoffUtc) file.Delete();
            }
        }

        /// <summary>
        /// Writes every file under the session into a new ZIP through a length-bounded stream, so
        /// exceeding the allowance throws an IOException. Entry names start with the session folder
        /// name; for example IISMonitor_A\logs\a.txt becomes IISMonitor_A/logs/a.txt. A zero or
        /// negative allowance throws before any file is created.
        /// </summary>
        private static void CreateBoundedZipFromDirectory(string sourceDirectory, string destinationFile, long maximumBytes)
        {
            // First-creation semantics make this temporary file unique to
            // this operation and prevent replacing an existing file.
            if (maximumBytes <= 0) throw new IOException("No bounded storage allowance remains for a package candidate.");
            string sourceRoot = Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string prefix = sourceRoot + Path.DirectorySeparatorChar;
            string entryRoot = new DirectoryInfo(sourceRoot).Name;
            // CreateNew fails if the file already exists. The archive is created with leaveOpen
            // true and disposed first, so its closing data passes through the bound before the
            // file stream closes.
            using (LengthBoundedWriteStream output = new LengthBoundedWriteStream(new FileStream(destinationFile, FileMode.CreateNew, FileAccess.Write, FileShare.None), maximumBytes))
            using (ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                foreach (string path in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
                {
                    FileInfo file = new FileInfo(path);
                    if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidOperationException("Package creation refused a reparse-point file: " + file.FullName);
                    string fullPath = Path.GetFullPath(file.FullName);
                    // Each file must stay under the session prefix; its relative path, with
                    // backslashes turned into forward slashes, becomes the entry name.
                    if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Package creation refused a file outside the selected session: " + fullPath);
                    string relativePath = fullPath.Substring(prefix.Length).Replace(Path.DirectorySeparatorChar, '/');
                    ZipArchiveEntry entry = archive.CreateEntry(entryRoot + "/" + relativePath, CompressionLevel.Optimal);
                    // FileShare.Read lets other readers continue, but the open fails if another
                    // handle has the file open for writing.
                    using (FileStream input = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (Stream destination = entry.Open()) input.CopyTo(destination, 81920);
                }
            }
        }

        /// <summary>
        /// Returns 0 for a missing path. Otherwise it sums file lengths across the tree, counting
        /// files and folders against the entry budget and the time budget. Attributes are refreshed
        /// before each reparse-point check so cached values are not used; any reparse point throws.
        /// </summary>
        private static long GetDirectoryBytesStrict(string path)
        {
            if (!Directory.Exists(path)) return 0L;
            long bytes = 0L;
            int entries = 0;
            Stopwatch stopwatch = Stopwatch.StartNew();
            Stack<DirectoryInfo> pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(path));
            while (pending.Count > 0)
            {
                DirectoryInfo current = pending.Pop();
                current.Refresh();
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Package storage measurement refused a reparse-point folder: " + current.FullName);
                foreach (FileSystemInfo entry in current.EnumerateFileSystemInfos())
                {
                    checked { entries++; }
                    if (entries > StorageMeasurementEntryBudget || stopwatch.ElapsedMilliseconds > StorageMeasurementTimeBudgetMs)
                        throw new InvalidOperationException("Package storage measurement exceeded its 3-second/100,000-entry safety bound.");
                    entry.Refresh();
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidOperationException("Package storage measurement refused a reparse point: " + entry.FullName);
                    DirectoryInfo childDirectory = entry as DirectoryInfo;
                    if (childDirectory != null) { pending.Push(childDirectory); continue; }
                    FileInfo file = entry as FileInfo;
                    if (file != null) bytes = checked(bytes + file.Length);
                }
            }
            return bytes;
        }

        /// <summary>
        /// Negative input is clamped to zero and shown in MiB with two decimals; the ceiling of
        /// 1,048,576,000 bytes shows as 1,000.00 MB.
        /// </summary>
        private static string FormatStorageMB(long bytes)
        {
            return (Math.Max(0L, bytes) / (1024.0 * 1024.0)).ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " MB";
        }

        /// <summary>
        /// Negative inputs never fit. With owned 900 and ceiling 1000 the spare is 100, so a
        /// candidate of 100 fits and 101 does not. Subtracting instead of adding avoids overflow
        /// near long.MaxValue.
        /// </summary>
        private static bool PackageCandidateFits(long ownedBytes, long candidateBytes, long ceilingBytes)
        {
            // Overflow-safe equivalent of ownedBytes + candidateBytes <= ceilingBytes.
            return ownedBytes >= 0L && candidateBytes >= 0L && ceilingBytes >= 0L &&
                   ownedBytes <= ceilingBytes && candidateBytes <= checked(ceilingBytes - ownedBytes);
        }

        /// <summary>
        /// Checks the admission boundary cases and that a 10-byte bounded stream accepts exactly 10
        /// bytes and refuses the eleventh without growing. Returns a PASS string or throws.
        /// </summary>
        internal static string RunPackageStorageSelfTest()
        {
            if (!PackageCandidateFits(900L, 100L, 1000L) || PackageCandidateFits(900L, 101L, 1000L) ||
                PackageCandidateFits(-1L, 1L, 1000L) || PackageCandidateFits(long.MaxValue, 1L, long.MaxValue))
                throw new InvalidOperationException("The exact-fit/+1-byte package admission boundary is incorrect.");

            // Disposed through the bounded stream, which also disposes the stream it wraps.
            MemoryStream destination = new MemoryStream();
            using (LengthBoundedWriteStream bounded = new LengthBoundedWriteStream(destination, 10L))
            {
                bounded.Write(new byte[10], 0, 10);
                bool rejected = false;
                try { bounded.WriteByte(1); }
                catch (IOException) { rejected = true; }
                if (!rejected || bounded.Length != 10L)
                    throw new InvalidOperationException("The package staging stream did not refuse the first byte beyond its allowance.");
            }
            return "PASS:PACKAGE_STORAGE_EXACT_BOUNDARY_AND_BOUNDED_STAGING";
        }

        /// <summary>
        /// Write-only wrapper that refuses any write, seek, position or length that would take the
        /// stream past maximumLength. It owns the wrapped stream and disposes it.
        /// </summary>
        private sealed class LengthBoundedWriteStream : Stream
        {
            private readonly Stream inner;
            private readonly long maximumLength;
            internal LengthBoundedWriteStream(Stream destination, long maximum)
            {
                if (destination == null) throw new ArgumentNullException("destination");
                if (maximum < 0L) throw new ArgumentOutOfRangeException("maximum");
                inner = destination; maximumLength = maximum;
            }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return inner.CanSeek; } }
            public override bool CanWrite { get { return inner.CanWrite; } }
            /// <summary>
            /// Length is the wrapped stream's own length; the limit is enforced on writes and
            /// positioning, not by reporting a different size.
            /// </summary>
            public override long Length { get { return inner.Length; } }
            public override long Position
            {
                get { return inner.Position; }
                set
                {
                    // Positions past the allowance or below zero throw before the wrapped stream
                    // moves.
                    if (value < 0L || value > maximumLength)
                        throw new IOException("The package candidate exceeded its bounded storage allowance.");
                    inner.Position = value;
                }
            }
            public override void Flush() { inner.Flush(); }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin)
            {
                // The wrapped stream moves first, so a seek past the allowance throws after the
                // inner position has already changed.
                long value = inner.Seek(offset, origin);
                if (value < 0L || value > maximumLength)
                    throw new IOException("The package candidate exceeded its bounded storage allowance.");
                return value;
            }
            public override void SetLength(long value)
            {
                if (value < 0L || value > maximumLength)
                    throw new IOException("The package candidate exceeded its bounded storage allowance.");
                inner.SetLength(value);
            }
            public override void Write(byte[] buffer, int offset, int count)
            {
                // Refuses the write before any byte is written when position plus count would pass
                // the limit. With limit 10 at position 10 and count 1, 10 > 9 throws. Since count
                // is non-negative here, the checked subtraction cannot overflow.
                if (count < 0 || inner.Position > checked(maximumLength - count))
                    throw new IOException("The package candidate exceeded its bounded storage allowance.");
                inner.Write(buffer, offset, count);
                // A second check after the write catches growth the pre-check cannot see, such as
                // a position moved on the inner stream directly.
                if (inner.Length > maximumLength)
                    throw new IOException("The package candidate exceeded its bounded storage allowance.");
            }
            protected override void Dispose(bool disposing)
            {
                if (disposing) inner.Dispose();
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// True only when GetTaskState normalizes to Running; UNKNOWN and every other state give
        /// false.
        /// </summary>
        private bool IsTaskRunning()
        {
            return string.Equals(GetTaskState(), "Running", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies one embedded resource into the engine folder through a .new file, then deletes
        /// any old copy and moves the new one into place. A missing resource throws before either
        /// path is touched. FileMode.Create replaces a .new file left by an earlier attempt.
        /// </summary>
        private void Extract(string resourceName, string fileName)
        {
            EnsureInstallRootSafe(false);
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (input == null) throw new InvalidOperationException("Embedded engine resource is missing: " + resourceName);
                string destinationPath = Path.Combine(installRoot, fileName);
                string temporaryPath = destinationPath + ".new";
                EnsureDirectInstallFileSafe(destinationPath);
                EnsureDirectInstallFileSafe(temporaryPath);
                using (FileStream output = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    input.CopyTo(output);
                if (File.Exists(destinationPath)) File.Delete(destinationPath);
                File.Move(temporaryPath, destinationPath);
            }
        }

        /// <summary>
        /// Runs a script with no profile, no logo, non-interactive and with ExecutionPolicy Bypass.
        /// The script path is quoted, and extra arguments, already formatted by the caller, are
        /// appended after a space.
        /// </summary>
        private string RunPowerShellFile(string file, string arguments, int timeoutSeconds)
        {
            string fullArgs = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + ArgumentQuote(file);
            if (!string.IsNullOrWhiteSpace(arguments)) fullArgs += " " + arguments;
            return RunProcess(powershell, fullArgs, timeoutSeconds);
        }

        /// <summary>
        /// The helper path comes from ProductPaths.EnsureControlHelper on every call. The operation
        /// name goes in as a quoted -Operation argument, and failures propagate to the caller.
        /// </summary>
        private string RunControl(string operation, int timeoutSeconds)
        {
            string helper = ProductPaths.EnsureControlHelper();
            return RunPowerShellFile(helper, "-Operation " + ArgumentQuote(operation), timeoutSeconds);
        }

        /// <summary>
        /// Starts the process hidden, with no shell and with both streams redirected as UTF-8. Both
        /// streams are read asynchronously into bounded buffers. A timeout kills the process and
        /// throws TimeoutException, and a non-zero exit throws with standard error text, or
        /// standard output if that is blank. Success returns trimmed standard output.
        /// </summary>
        private static string RunProcess(string executable, string arguments, int timeoutSeconds)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = executable;
            psi.Arguments = arguments;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            using (Process process = new Process())
            {
                StringBuilder output = new StringBuilder();
                StringBuilder error = new StringBuilder();
                // Both streams are drained by callbacks, so a child writing a lot to one stream
                // cannot block while the other is being read.
                process.OutputDataReceived += (sender, eventArgs) => AppendBoundedProcessLine(output, eventArgs.Data);
                process.ErrorDataReceived += (sender, eventArgs) => AppendBoundedProcessLine(error, eventArgs.Data);
                process.StartInfo = psi;
                if (!process.Start()) throw new InvalidOperationException("The monitoring control process could not be started.");
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The seconds-to-milliseconds conversion is checked, so an oversized timeout
                // throws OverflowException instead of wrapping.
                if (!process.WaitForExit(checked(timeoutSeconds * 1000)))
                {
                    // Kill failures and the 2-second wait are ignored; the timeout is reported
                    // whether or not the kill succeeded.
                    try { process.Kill(); } catch { }
                    try { process.WaitForExit(2000); } catch { }
                    throw new TimeoutException("The monitoring control operation exceeded " + timeoutSeconds + " seconds.");
                }
                // Ensure asynchronous output callbacks finish before normal reads.
                process.WaitForExit();
                string o;
                // The same locks the callbacks use, so the text cannot be read while a line is
                // half appended.
                lock (output) { o = output.ToString(); }
                string e;
                lock (error) { e = error.ToString(); }
                if (process.ExitCode != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(e) ? o : e);
                return o.Trim();
            }
        }


        /// <summary>
        /// Appends one line and a newline while under the cap. A line longer than the space left is
        /// cut, and no newline follows once the cap is reached. For example, with 2,097,150
        /// characters held, a 5-character line adds only 2 characters.
        /// </summary>
        private static void AppendBoundedProcessLine(StringBuilder destination, string line)
        {
            // A redirected stream may continue raising callbacks after the timeout
            // path stops waiting. Never append beyond the output bound, and
            // truncate a single over-length line.
            if (line == null) return;
            lock (destination)
            {
                if (destination.Length >= MaximumProcessOutputCharacters) return;
                int available = checked(MaximumProcessOutputCharacters - destination.Length);
                string bounded = line.Length > available ? line.Substring(0, available) : line;
                destination.Append(bounded);
                if (destination.Length < MaximumProcessOutputCharacters) destination.AppendLine();
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and turns each embedded double quote into
        /// backslash-quote, so a"b becomes "a\"b".
        /// </summary>
        private static string ArgumentQuote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Produces a PowerShell single-quoted literal by doubling embedded single quotes, so it's
        /// becomes 'it''s'.
        /// </summary>
        private static string PowerShellLiteral(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }
    }
}
