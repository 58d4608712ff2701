/*
 * Drives the full-log viewer and a dialog for deleting the monitor's own result storage under
 * resultRoot. RefreshFullLogViewer lists the session folders, rebuilds the session combo only when
 * that list differs from what it shows, and then calls LoadSelectedFullLog. That method shows CSV
 * logs in a grid through LoadFullCsv and other logs as text, reformatting JSON with
 * PrettyPrintJson. The fullLogLoaded* fields hold a path, length and write-time fingerprint that
 * lets repeated refreshes skip a file that has not changed, and ResetFullLogFingerprint clears it
 * to force a reread. ShowMonitorLogManager sizes sessions and ZIP packages, lets the user check
 * the completed ones in a modal dialog, and hands the chosen paths to the engine on a worker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CynoVan.IISMonitor
{
    internal sealed partial class MainForm : Form
    {
        private void RefreshFullLogViewer(Dictionary<string, object> metrics, bool force)
        {
            // Nothing can be shown until both selector combos exist. selectedPath remembers the
            // user's current session so the same one can be selected again after the items are
            // rebuilt; if no session is selected it stays empty and matches no item.
            if (fullLogSessionCombo == null || fullLogTypeCombo == null) return;
            string selectedPath = string.Empty;
            if (fullLogSessionCombo.SelectedItem is SessionChoice) selectedPath = ((SessionChoice)fullLogSessionCombo.SelectedItem).Path;

            var visibleSessions = new List<DirectoryInfo>();
            // If enumeration fails, the error is swallowed and whatever sessions were collected
            // before the failure are still shown.
            try
            {
                string sessionsRoot = Path.Combine(resultRoot, "Sessions");
                if (Directory.Exists(sessionsRoot))
                {
                    // Folders are sorted by name in descending order. A folder is listed only if
                    // TryResolveDisplaySessionPath accepts it, and the combo then stores the
                    // resolved path rather than the enumerated one.
                    foreach (DirectoryInfo directory in new DirectoryInfo(sessionsRoot).GetDirectories("IISMonitor_*").OrderByDescending(item => item.Name))
                    {
                        string safeDirectoryPath;
                        if (TryResolveDisplaySessionPath(directory.FullName, out safeDirectoryPath)) visibleSessions.Add(new DirectoryInfo(safeDirectoryPath));
                    }
                }
            }
            catch { }

            string activePath = ResolveSessionDirectory(metrics);
            // The combo is treated as stale when the refresh is forced, when the counts differ, or
            // when any position holds a different path (case-insensitive). For example, a combo
            // holding A,B compared with a new list A,C is flagged at index 1.
            bool listChanged = force || fullLogSessionCombo.Items.Count != visibleSessions.Count;
            if (!listChanged)
            {
                for (int index = 0; index < visibleSessions.Count; index++)
                {
                    SessionChoice item = fullLogSessionCombo.Items[index] as SessionChoice;
                    if (item == null || !string.Equals(item.Path, visibleSessions[index].FullName, StringComparison.OrdinalIgnoreCase)) { listChanged = true; break; }
                }
            }

            if (listChanged)
            {
                // While this flag is set, LoadSelectedFullLog returns at once, so clearing and
                // refilling the items cannot start a load in the middle of the rebuild. The
                // finally block clears the flag even if the rebuild throws.
                updatingLogSelectors = true;
                try
                {
                    fullLogSessionCombo.Items.Clear();
                    foreach (DirectoryInfo session in visibleSessions)
                    {
                        // The active marker goes to the folder whose path matches
                        // ResolveSessionDirectory's result. When that result is blank, no item is
                        // marked.
                        bool isActive = !string.IsNullOrWhiteSpace(activePath) && string.Equals(session.FullName, activePath, StringComparison.OrdinalIgnoreCase);
                        string title = (isActive ? "ACTIVE / LATEST  •  " : "SESSION  •  ") + session.Name;
                        fullLogSessionCombo.Items.Add(new SessionChoice(title, session.FullName));
                    }

                    // The previously selected path is selected again if it is still listed.
                    // Otherwise the first, newest-named folder is chosen, and an empty list leaves
                    // nothing selected.
                    int select = -1;
                    for (int index = 0; index < fullLogSessionCombo.Items.Count; index++)
                    {
                        SessionChoice value = fullLogSessionCombo.Items[index] as SessionChoice;
                        if (value != null && string.Equals(value.Path, selectedPath, StringComparison.OrdinalIgnoreCase)) { select = index; break; }
                    }
                    if (select < 0 && fullLogSessionCombo.Items.Count > 0) select = 0;
                    if (select >= 0) fullLogSessionCombo.SelectedIndex = select;
                }
                finally { updatingLogSelectors = false; }
                // After a rebuild the fingerprint is cleared, so the next load rereads the file
                // even if it is the one already on screen.
                ResetFullLogFingerprint();
            }

            LoadSelectedFullLog(force || listChanged);
        }

        /// <summary>
        /// A length of -1 can never equal a real FileInfo.Length, so after this call the next
        /// LoadSelectedFullLog comparison fails and the file is read again.
        /// </summary>
        private void ResetFullLogFingerprint()
        {
            fullLogLoadedPath = string.Empty;
            fullLogLoadedLength = -1;
            fullLogLoadedWriteUtc = DateTime.MinValue;
        }

        private void LoadSelectedFullLog(bool force)
        {
            // The method returns without doing anything while the selectors are being rebuilt or
            // before the display controls exist.
            if (updatingLogSelectors || fullLogGrid == null || fullLogText == null) return;
            SessionChoice session = fullLogSessionCombo.SelectedItem as SessionChoice;
            LogDefinition definition = fullLogTypeCombo.SelectedItem as LogDefinition;
            if (session == null || definition == null)
            {
                // This branch is reached with an empty session list or when no log type is
                // selected.
                fullLogStatus.Text = "NO RESULT SESSION IS AVAILABLE YET";
                fullLogStatus.ForeColor = Theme.Amber;
                return;
            }

            string filePath;
            try
            {
                string safeSessionPath;
                // The session path is resolved again here because the folder may have changed
                // since the combo was filled.
                if (!TryResolveDisplaySessionPath(session.Path, out safeSessionPath))
                    throw new InvalidOperationException("The selected result session is no longer a safe direct monitor-owned folder.");

                // GetFullPath collapses any ".." in the log file name. The prefix ends with a
                // separator so that sibling folders sharing a name stem are rejected. For example,
                // session C:\R\S1 combined with ..\S10\x.csv gives C:\R\S10\x.csv, which starts
                // with "C:\R\S1" but not with "C:\R\S1\".
                filePath = Path.GetFullPath(Path.Combine(safeSessionPath, definition.FileName));
                string sessionPrefix = safeSessionPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!filePath.StartsWith(sessionPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The selected log path is outside the result session.");
            }
            catch (Exception ex)
            {
                // On a path error only the status line changes; the grid or text already on screen
                // stays as it was.
                fullLogStatus.Text = "LOG PATH ERROR  •  " + ShortError(ex.Message);
                fullLogStatus.ForeColor = Theme.Red;
                return;
            }

            // When the file is missing, the viewer switches to the text view and shows a waiting
            // note. The fingerprint is cleared so that the file is loaded as soon as it appears.
            if (!File.Exists(filePath))
            {
                if (fullLogGrid.Visible) fullLogGrid.Visible = false;
                if (!fullLogText.Visible) fullLogText.Visible = true;
                SetRichTextWithoutFlash(fullLogText, "This result has not been created yet.\r\n\r\n" + definition.FileName + "\r\n\r\nThe viewer will check again automatically every three seconds.");
                fullLogStatus.Text = "WAITING FOR " + definition.FileName;
                fullLogStatus.ForeColor = Theme.Amber;
                ResetFullLogFingerprint();
                return;
            }

            try
            {
                var info = new FileInfo(filePath);
                // A reparse-point file throws here, and the catch below reports it as a view
                // error.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("The selected log is a reparse point and cannot be displayed safely.");
                // This is the fingerprint check. When the load is not forced and the path, byte
                // length and UTC write time all match the last successful load, the current
                // display is left as it is.
                if (!force && string.Equals(filePath, fullLogLoadedPath, StringComparison.OrdinalIgnoreCase) && info.Length == fullLogLoadedLength && info.LastWriteTimeUtc == fullLogLoadedWriteUtc) return;

                if (definition.IsCsv)
                {
                    int rows = LoadFullCsv(filePath);
                    if (!fullLogGrid.Visible) fullLogGrid.Visible = true;
                    if (fullLogText.Visible) fullLogText.Visible = false;
                    fullLogStatus.Text = rows.ToString("N0", CultureInfo.CurrentCulture) + " LATEST ROWS SHOWN  •  BOUNDED VIEW  •  COMPLETE RETAINED FILE REMAINS ON DISK  •  AUTO-REFRESH 3 SECONDS";
                }
                else
                {
                    // A file over FullLogTextDisplayByteLimit is read only from its end. Only
                    // complete files are reformatted as JSON, because a tail does not start at the
                    // document's beginning.
                    bool truncated = info.Length > FullLogTextDisplayByteLimit;
                    string content = truncated ? ReadSharedTailText(filePath, FullLogTextDisplayByteLimit) : ReadSharedText(filePath);
                    if (!truncated && definition.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) content = PrettyPrintJson(content);
                    SetRichTextWithoutFlash(fullLogText, content);
                    if (fullLogGrid.Visible) fullLogGrid.Visible = false;
                    if (!fullLogText.Visible) fullLogText.Visible = true;
                    fullLogStatus.Text = truncated
                        ? FormatBytes(info.Length).ToUpperInvariant() + "  •  LATEST 2 MB SHOWN  •  BOUNDED VIEW  •  COMPLETE RETAINED FILE REMAINS ON DISK"
                        : FormatBytes(info.Length).ToUpperInvariant() + "  •  FULL FILE  •  AUTO-REFRESH 3 SECONDS";
                }
                fullLogStatus.ForeColor = Theme.Green;
                // The fingerprint is written only after the display succeeds, so a load that
                // throws is retried on the next refresh.
                fullLogLoadedPath = filePath;
                fullLogLoadedLength = info.Length;
                fullLogLoadedWriteUtc = info.LastWriteTimeUtc;
            }
            catch (Exception ex)
            {
                // Read, parse and grid errors end up here. The old fingerprint is kept, so the
                // next refresh tries again.
                fullLogStatus.Text = "LOG VIEW ERROR  •  " + ShortError(ex.Message);
                fullLogStatus.ForeColor = Theme.Red;
            }
        }
        /// <summary>
        /// The first line of the file supplies the headers, and only the last
        /// FullLogDisplayRowLimit lines are read for rows. The returned count comes from the grid
        /// after UpdateRawGrid, not from the parsed list.
        /// </summary>
        private int LoadFullCsv(string path)
        {
            string headerLine = ReadFirstLine(path);
            if (string.IsNullOrWhiteSpace(headerLine)) return 0;
            var allTail = ReadTailLines(path, FullLogDisplayRowLimit);
            // A leading byte-order mark is removed from the header text before it is split into
            // fields.
            string[] allHeaders = ParseCsvLine(headerLine.TrimStart('\uFEFF')).ToArray();
            // Any column whose header contains "Host" (case-insensitive) is hidden. For example,
            // the headers Time,HostName,Status keep the source indices 0 and 2.
            var visibleColumns = allHeaders.Select((header, index) => new { header, index }).Where(item => item.header.IndexOf("Host", StringComparison.OrdinalIgnoreCase) < 0).Select(item => item.index).ToArray();
            // Rows are skipped when they are blank, when they repeat the header line (which
            // happens when the tail reaches the top of a short file), or when their field count
            // differs from the header count. The surviving rows are projected onto the visible
            // indices so they line up with the headers.
            string[] headers = visibleColumns.Select(index => allHeaders[index]).ToArray(); var visibleRows = new List<object[]>(); foreach (string line in allTail) { if (string.IsNullOrWhiteSpace(line) || string.Equals(line.TrimStart('\uFEFF'), headerLine, StringComparison.Ordinal)) continue; var fields = ParseCsvLine(line); if (fields.Count != allHeaders.Length) continue; visibleRows.Add(visibleColumns.Select(index => (object)fields[index]).ToArray()); }
            UpdateRawGrid(fullLogGrid, headers, visibleRows, true);
            return fullLogGrid.Rows.Count;
        }

        /// <summary>
        /// Assigning text that is already present is skipped, so an unchanged log keeps its caret
        /// and scroll position. Redrawing is turned off during the assignment and turned back on in
        /// finally, even if the assignment throws.
        /// </summary>
        private static void SetRichTextWithoutFlash(RichTextBox box, string content)
        {
            if (box == null || box.IsDisposed) return;
            string newContent = content ?? string.Empty;
            if (string.Equals(box.Text, newContent, StringComparison.Ordinal)) return;

            int previousSelectionStart = 0;
            // A failure while reading the caret position is ignored, and the caret position then
            // stays 0.
            try { previousSelectionStart = box.SelectionStart; } catch { }

            box.SuspendLayout();
            SetControlRedraw(box, false);
            try
            {
                box.Text = newContent;
                // The caret is restored only if it still falls within the new text; a position of
                // 0 is left at the default.
                if (previousSelectionStart > 0 && previousSelectionStart <= box.TextLength) box.SelectionStart = previousSelectionStart;
            }
            finally
            {
                SetControlRedraw(box, true);
                box.ResumeLayout(false);
            }
        }

        /// <summary>
        /// The JSON is rewritten by a single character scan that does no validation. Characters
        /// inside string literals are copied as they are, with backslash escapes tracked so that \"
        /// does not end a string. Whitespace outside strings is dropped, and a line break plus two
        /// spaces per level follows each {, [ and comma. A line break comes before each } and ],
        /// where the level is lowered but never below 0, and each colon becomes ": ". For example,
        /// {"a":[1]} becomes the lines {, then "a": [ indented two spaces, then 1 indented four,
        /// then ] indented two, then }.
        /// </summary>
        private static string PrettyPrintJson(string json) { if (string.IsNullOrWhiteSpace(json)) return json; var builder = new StringBuilder(json.Length + 256); int indent = 0; bool inString = false, escape = false; for (int index = 0; index < json.Length; index++) { char character = json[index]; if (inString) { builder.Append(character); if (escape) escape = false; else if (character == '\\') escape = true; else if (character == '\"') inString = false; continue; } if (character == '\"') { inString = true; builder.Append(character); continue; } if (char.IsWhiteSpace(character)) continue; if (character == '{' || character == '[') { builder.Append(character).AppendLine(); indent++; builder.Append(new string(' ', indent * 2)); continue; } if (character == '}' || character == ']') { builder.AppendLine(); indent = Math.Max(0, indent - 1); builder.Append(new string(' ', indent * 2)).Append(character); continue; } if (character == ',') { builder.Append(character).AppendLine().Append(new string(' ', indent * 2)); continue; } if (character == ':') builder.Append(": "); else builder.Append(character); } return builder.ToString(); }

        /// <summary>
        /// Nothing happens while another operation is running. The busy state is set before the
        /// worker starts, and the success callback sets it back to READY and shows the package
        /// path.
        /// </summary>
        private void PackageLatest()
        {
            if (operationRunning) return;
            SetOperationState(true, "PACKAGING");
            RunWorker(() => engine.PackageLatest(), path => { SetOperationState(false, "READY"); MessageBox.Show("Latest session packaged successfully:\n\n" + path, "Package Complete", MessageBoxButtons.OK, MessageBoxIcon.Information); }, "The latest session could not be packaged");
        }

        /// <summary>
        /// This method builds the full inventory before the dialog opens. Any failure shows an
        /// error and opens no dialog.
        /// </summary>
        private void ShowMonitorLogManager()
        {
            if (operationRunning) return;
            // The engine's active session is marked as protected, so it cannot be selected for
            // deletion.
            string active = engine.GetActiveSessionPath();
            var items = new List<MonitorStorageItem>();
            try
            {
                // The result root must exist and must not be a reparse point before anything under
                // it is enumerated.
                string safeRoot = Path.GetFullPath(resultRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!Directory.Exists(safeRoot) || (new DirectoryInfo(safeRoot).Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Safety check refused an invalid or reparse-point monitor result root.");
                string sessionsRoot = Path.Combine(resultRoot, "Sessions");
                if (Directory.Exists(sessionsRoot))
                {
                    foreach (var session in new DirectoryInfo(sessionsRoot).GetDirectories("IISMonitor_*").OrderByDescending(value => value.Name))
                    {
                        string safeSessionPath;
                        // The viewer skips session folders that fail to resolve, but here a single
                        // such folder stops the whole inventory.
                        if (!TryResolveDisplaySessionPath(session.FullName, out safeSessionPath)) throw new InvalidOperationException("Safety check refused an invalid or reparse-point result session: " + session.Name);
                        long size = GetDirectoryBytes(safeSessionPath);
                        // Both sides are compared as full paths (case-insensitive), so different
                        // spellings of the same folder still match.
                        bool isActive = !string.IsNullOrWhiteSpace(active) && string.Equals(safeSessionPath, Path.GetFullPath(active), StringComparison.OrdinalIgnoreCase);
                        string title = "RUN  •  " + FormatSessionName(session.Name) + "  •  " + FormatBytes(size) + (isActive ? "  •  ACTIVE — PROTECTED" : string.Empty);
                        items.Add(new MonitorStorageItem(title, safeSessionPath, size, true, isActive));
                    }
                }
                string packageRoot = Path.Combine(resultRoot, "Packages");
                if (Directory.Exists(packageRoot))
                {
                    var packageRootInfo = new DirectoryInfo(packageRoot);
                    if ((packageRootInfo.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Safety check refused a reparse-point Packages result folder.");
                    // Only ZIP files directly inside Packages are listed, newest write time first.
                    // Any reparse-point file aborts the inventory.
                    foreach (var file in packageRootInfo.GetFiles("*.zip").OrderByDescending(value => value.LastWriteTime))
                    {
                        if ((file.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Safety check refused a reparse-point ZIP package: " + file.Name);
                        string title = "ZIP PACKAGE  •  " + file.LastWriteTime.ToString("M/d/yyyy h:mm tt", CultureInfo.CurrentCulture) + "  •  " + FormatBytes(file.Length) + "  •  " + file.Name;
                        items.Add(new MonitorStorageItem(title, file.FullName, file.Length, false, false));
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Monitor-owned storage could not be inventoried:\n\n" + ex.Message, "Manage Monitor Logs", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            using (var dialog = new Form())
            {
                dialog.Text = "Manage Monitor Logs"; dialog.StartPosition = FormStartPosition.CenterParent; dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MinimizeBox = false; dialog.MaximizeBox = false; dialog.ShowInTaskbar = false; dialog.ClientSize = new Size(920, 610); dialog.BackColor = Theme.Navy; dialog.ForeColor = Theme.Silver; dialog.Font = Font; try { dialog.Icon = Icon; } catch { }
                // The two totals split every item by its IsActive flag, so together they equal the
                // whole inventory.
                long deletableBytes = items.Where(item => !item.IsActive).Sum(item => item.Bytes), protectedBytes = items.Where(item => item.IsActive).Sum(item => item.Bytes);
                var title = new Label { Dock = DockStyle.Top, Height = 75, Padding = new Padding(20, 14, 20, 8), BackColor = Theme.Navy2, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 16F), Text = "Delete monitor-owned runs and packages" };
                var info = new Label { Dock = DockStyle.Top, Height = 92, Padding = new Padding(20, 11, 20, 8), ForeColor = Theme.Muted, Text = "Deletable completed storage: " + FormatBytes(deletableBytes) + (protectedBytes > 0 ? ". Protected active-run storage shown separately: " + FormatBytes(protectedBytes) : string.Empty) + ". Choose completed run dates or ZIP packages, then confirm deletion.\r\n\r\nSAFETY: This window can never delete Windows IIS logs, IIS configuration, website files, or anything outside AI Creations Now IIS Monitor Results." };
                var listPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 4, 20, 10) };
                var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BackColor = Theme.Panel, ForeColor = Theme.Silver, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5F), IntegralHeight = false };
                foreach (var item in items) list.Items.Add(item, false);
                // Attempts to check the active item are vetoed by rewriting NewValue. The
                // explanation is posted with BeginInvoke so that it appears after the ItemCheck
                // event has finished.
                list.ItemCheck += delegate(object sender, ItemCheckEventArgs args) { var changed = list.Items[args.Index] as MonitorStorageItem; if (changed != null && changed.IsActive && args.NewValue == CheckState.Checked) { args.NewValue = CheckState.Unchecked; BeginInvoke(new MethodInvoker(() => MessageBox.Show(dialog, "The active run is protected. Press Stop & Finalize first, then reopen Manage Monitor Logs.", "Active Run Protected", MessageBoxButtons.OK, MessageBoxIcon.Information))); } };
                var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(18, 12, 18, 10), FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Theme.Navy2 };
                var deleteButton = CreateDialogButton("DELETE SELECTED", Theme.Red, Color.FromArgb(142, 27, 50), 170); var closeButton = CreateDialogButton("CLOSE", Theme.Silver, Color.FromArgb(55, 70, 92), 105); var clearButton = CreateDialogButton("CLEAR ALL", Theme.Amber, Color.FromArgb(92, 61, 14), 110); var selectCompletedButton = CreateDialogButton("SELECT ALL COMPLETED", Theme.Ice, Color.FromArgb(20, 76, 127), 185);
                closeButton.DialogResult = DialogResult.Cancel;
                // Every item is set explicitly, so any active item that was somehow checked is
                // unchecked as well.
                selectCompletedButton.Click += delegate { for (int index = 0; index < list.Items.Count; index++) { var item = list.Items[index] as MonitorStorageItem; list.SetItemChecked(index, item != null && !item.IsActive); } };
                clearButton.Click += delegate { for (int index = 0; index < list.Items.Count; index++) list.SetItemChecked(index, false); };
                // The checked items are filtered for IsActive again before deletion. The
                // confirmation defaults to No. The chosen paths are passed out through dialog.Tag,
                // and closing with OK lets the code after ShowDialog run.
                deleteButton.Click += delegate { var selected = list.CheckedItems.OfType<MonitorStorageItem>().Where(item => !item.IsActive).ToList(); if (selected.Count == 0) { MessageBox.Show(dialog, "Select at least one completed run or ZIP package.", "Nothing Selected", MessageBoxButtons.OK, MessageBoxIcon.Information); return; } long selectedBytes = selected.Sum(item => item.Bytes); var confirm = MessageBox.Show(dialog, "Permanently delete " + selected.Count.ToString("N0", CultureInfo.CurrentCulture) + " selected monitor-owned item(s) and free approximately " + FormatBytes(selectedBytes) + "?\n\nThis resets those AI Creations Now monitor logs. It does NOT touch official Windows IIS logs or website data. This action cannot be undone.", "Confirm Monitor Log Reset", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2); if (confirm != DialogResult.Yes) return; dialog.Tag = selected.Select(item => item.Path).ToArray(); dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                // With right-to-left flow, the first button added (DELETE) sits at the far right.
                // The Fill panel is added first so that the docked labels and the button bar claim
                // their edges before it fills the rest, and because title is added after info,
                // title docks above info. The empty-inventory note replaces the info text only
                // when there are no items.
                actions.Controls.Add(deleteButton); actions.Controls.Add(closeButton); actions.Controls.Add(clearButton); actions.Controls.Add(selectCompletedButton); listPanel.Controls.Add(list); dialog.Controls.Add(listPanel); dialog.Controls.Add(info); dialog.Controls.Add(title); dialog.Controls.Add(actions); dialog.CancelButton = closeButton; if (items.Count == 0) info.Text = "Deletable completed storage: 0 B. There are no completed runs or ZIP packages to delete. Small live-status/engine files may remain.\r\n\r\nOfficial Windows IIS logs are never included here."; if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // A dialog closed with OK always carries paths. The null check covers a Tag that
                // was never set.
                string[] selectedPaths = dialog.Tag as string[]; if (selectedPaths == null || selectedPaths.Length == 0) return;
                SetOperationState(true, "RESETTING SELECTED MONITOR LOGS");
                // After deletion the fingerprint is cleared and the dashboard refreshed, so the
                // viewer does not keep showing a file that was removed.
                RunWorker(() => engine.DeleteMonitorStorageItems(selectedPaths), result => { SetOperationState(false, "MONITOR LOGS RESET"); ResetFullLogFingerprint(); RefreshDashboard(); MessageBox.Show("Selected monitor-owned logs were deleted safely.\n\n" + result + "\n\nOfficial Windows IIS logs and website data were not touched.", "Monitor Logs Reset", MessageBoxButtons.OK, MessageBoxIcon.Information); }, "Selected monitor logs could not be reset");
            }
        }

        /// <summary>
        /// The directory tree is walked iteratively with a stack, adding up file lengths. A reparse
        /// point anywhere in the tree throws, and so does going past 100,000 entries or 3 seconds.
        /// Refresh is called before each attribute read so that the flags reflect the disk at that
        /// moment.
        /// </summary>
        private static long GetDirectoryBytes(string path)
        {
            long total = 0;
            int visited = 0;
            var stopwatch = Stopwatch.StartNew();
            var directories = new Stack<DirectoryInfo>();
            directories.Push(new DirectoryInfo(path));
            while (directories.Count > 0)
            {
                var directory = directories.Pop();
                directory.Refresh();
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Storage inventory refused a reparse-point result folder: " + directory.FullName);
                foreach (FileSystemInfo item in directory.EnumerateFileSystemInfos())
                {
                    visited++;
                    if (visited > 100000 || stopwatch.ElapsedMilliseconds > 3000) throw new InvalidOperationException("Storage inventory exceeded its 3-second/100,000-entry safety bound.");
                    item.Refresh();
                    if ((item.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Storage inventory refused a reparse point inside a result session: " + item.FullName);
                    var childDirectory = item as DirectoryInfo;
                    if (childDirectory != null) directories.Push(childDirectory);
                    else { var file = item as FileInfo; if (file != null) total += file.Length; }
                }
            }
            return total;
        }

        /// <summary>
        /// The folder prefix is removed and the rest is parsed as yyyyMMdd-HHmmss in the invariant
        /// culture, then shown in the current culture. A name that does not parse is returned
        /// unchanged. Replace removes every occurrence of the prefix, not only a leading one.
        /// </summary>
        private static string FormatSessionName(string name)
        {
            string raw = (name ?? string.Empty).Replace("IISMonitor_", string.Empty); DateTime parsed;
            if (!DateTime.TryParseExact(raw, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return name;
            return parsed.ToString("M/d/yyyy h:mm:ss tt", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Unless allowClose is set, the close is cancelled and the request is recorded in
        /// closeRequested. Cleanup starts here only when no operation is running.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e) { if (allowClose) return; e.Cancel = true; closeRequested = true; if (!operationRunning) BeginCloseCleanup(); }
    }
}
