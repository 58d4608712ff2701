/*
 * Works out which monitoring session folder to display and loads that session's CSV output into
 * the form's grids. ResolveSessionDirectory collects candidate folders from the metrics, a pointer
 * file and the newest session folder. It accepts the first one that TryResolveDisplaySessionPath
 * confirms is a direct child of the result root's Sessions folder. ResolveCsvPath then picks each
 * CSV inside that session. FillGridFromCsv and FillContentGridsFromAggregateCsv parse the files
 * and hand rows to UpdateRawGrid or FillContentGridsFromRollups, reporting progress and failures
 * through per-grid status labels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CynoVan.IISMonitor
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the first candidate that passes validation, in priority order: the recorded
        /// SessionDirectory metric, then the folders of the three recorded CSV paths, then the path
        /// named in LATEST_SESSION.txt under currentRoot, then the most recently written
        /// IISMonitor_* folder. Returns an empty string when none qualifies.
        /// </summary>
        private string ResolveSessionDirectory(Dictionary<string, object> metrics)
        {
            var candidates = new List<string>();
            candidates.Add(GetString(metrics, "SessionDirectory", ""));
            foreach (var key in new[] { "CompletedRequestsCsv", "WebsiteTotalsCsv", "FileTotalsCsv" })
            {
                var path = GetString(metrics, key, "");
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // GetDirectoryName can throw on a malformed path; such a candidate is dropped
                    // without stopping the search.
                    try { candidates.Add(Path.GetDirectoryName(path)); } catch { }
                }
            }

            var latestPointer = Path.Combine(currentRoot, "LATEST_SESSION.txt");
            // The pointer file may hold the path wrapped in quotes and surrounded by whitespace,
            // so both are stripped before it becomes a candidate.
            try { if (File.Exists(latestPointer)) candidates.Add(ReadSharedText(latestPointer).Trim().Trim('"')); }
            catch { }

            try
            {
                var sessionContainer = Path.Combine(resultRoot, "Sessions");
                if (Directory.Exists(sessionContainer))
                {
                    // Ordering by LastWriteTimeUtc makes this the fallback: the folder written
                    // most recently wins, even if an older session is still being recorded.
                    var newestSession = new DirectoryInfo(sessionContainer)
                        .GetDirectories("IISMonitor_*")
                        .OrderByDescending(item => item.LastWriteTimeUtc)
                        .FirstOrDefault();
                    if (newestSession != null) candidates.Add(newestSession.FullName);
                }
            }
            catch { }

            // Empty candidates are skipped here, so a missing metric or a blank pointer file
            // simply falls through to the next source.
            foreach (var candidate in candidates)
            {
                string validated;
                if (!string.IsNullOrWhiteSpace(candidate) && TryResolveDisplaySessionPath(candidate, out validated))
                {
                    return validated;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Succeeds only when the candidate is an existing folder whose parent is exactly
        /// resultRoot\Sessions and whose name starts with IISMonitor_. The result root, the
        /// Sessions folder and the session folder itself must also not be reparse points such as
        /// junctions or symbolic links. Any exception counts as a rejection.
        /// </summary>
        private bool TryResolveDisplaySessionPath(string candidate, out string validated)
        {
            validated = string.Empty;
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            try
            {
                // Trailing separators are removed so later string comparisons between full paths
                // line up.
                var rootPath = Path.GetFullPath(resultRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!Directory.Exists(rootPath) ||
                    (new DirectoryInfo(rootPath).Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }

                var allowedContainer = Path.GetFullPath(Path.Combine(resultRoot, "Sessions"))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!Directory.Exists(allowedContainer)) return false;
                var container = new DirectoryInfo(allowedContainer);
                if ((container.Attributes & FileAttributes.ReparsePoint) != 0) return false;

                // Normalising first means relative paths, quoted paths and ".." segments are
                // resolved before the parent check. For example, Sessions\IISMonitor_A\ becomes
                // Sessions\IISMonitor_A, whose parent matches. Sessions\IISMonitor_A\sub is
                // rejected because its parent is IISMonitor_A.
                var normalized = Path.GetFullPath(candidate.Trim().Trim('"')).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!Directory.Exists(normalized)) return false;
                var parent = Path.GetDirectoryName(normalized);
                // The comparison ignores case, matching Windows path rules. Only a direct child is
                // accepted, never a deeper descendant.
                if (!string.Equals(parent, allowedContainer, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var sessionName = Path.GetFileName(normalized);
                if (!sessionName.StartsWith("IISMonitor_", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var sessionDirectory = new DirectoryInfo(normalized);
                if ((sessionDirectory.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                validated = normalized;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the recorded path for metricKey only when the file exists, sits directly in the
        /// session folder and has the expected file name. Otherwise it builds session\fileName,
        /// which may not exist yet; FillGridFromCsv reports that as waiting. An empty session gives
        /// an empty string and the recorded path is ignored.
        /// </summary>
        private static string ResolveCsvPath(Dictionary<string, object> metrics, string metricKey, string session, string fileName)
        {
            var recorded = GetString(metrics, metricKey, "");
            if (!string.IsNullOrWhiteSpace(recorded) && !string.IsNullOrWhiteSpace(session))
            {
                try
                {
                    // GetFullPath can throw on invalid characters; the catch below falls back to
                    // the constructed path.
                    var full = Path.GetFullPath(recorded);
                    if (File.Exists(full))
                    {
                        var directory = Path.GetDirectoryName(full);
                        if (string.Equals(directory, Path.GetFullPath(session).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(Path.GetFileName(full), fileName, StringComparison.OrdinalIgnoreCase))
                        {
                            return full;
                        }
                    }
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(session)) return string.Empty;
            return Path.Combine(session, fileName);
        }

        /// <summary>
        /// Loads a CSV into grid and returns the number of rows shown, or 0 when the file or header
        /// is missing or loading fails. The row count never exceeds maxRows. With tail the last
        /// lines are read; otherwise the first ones. newestFirst reverses the order so the last
        /// line read appears at the top.
        /// </summary>
        private int FillGridFromCsv(DataGridView grid, string path, int maxRows, bool tail, bool newestFirst)
        {
            try
            {
                if (!File.Exists(path))
                {
                    SetGridStatus(grid, "WAITING FOR " + Path.GetFileName(path), Theme.Amber);
                    return 0;
                }

                var header = ReadFirstLine(path);
                if (string.IsNullOrWhiteSpace(header))
                {
                    SetGridStatus(grid, "WAITING FOR CSV HEADER", Theme.Amber);
                    return 0;
                }

                // One extra line is requested because the header is skipped afterwards. For
                // example, maxRows 50 reads up to 51 lines and keeps 50 data rows. int.MaxValue is
                // passed through unchanged so the addition cannot overflow.
                var requestLimit = maxRows == int.MaxValue ? int.MaxValue : checked(maxRows + 1);
                var lines = tail
                    ? ReadTailLines(path, maxRows)
                    : ReadSharedLines(path, requestLimit).Skip(1).Take(maxRows).ToList();
                // A tail read of a short file can include the header line itself, with the byte
                // order mark that ReadFirstLine strips, so it is dropped here.
                if (lines.Count > 0 && lines[0].TrimStart('\uFEFF') == header) lines.RemoveAt(0);
                // Reversal happens after the header line is removed, so the header can never end
                // up as the last data row.
                if (newestFirst) lines.Reverse();

                // Header columns define the grid shape. Short rows are padded with empty strings
                // and longer rows are truncated, so a line with 3 fields under a 5-column header
                // shows 2 blank cells.
                var headers = ParseCsvLine(header.TrimStart('\uFEFF')).ToArray();
                var rows = new List<object[]>();
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var values = ParseCsvLine(line.TrimStart('\uFEFF'));
                    while (values.Count < headers.Length) values.Add(string.Empty);
                    rows.Add(values.Take(headers.Length).Select(value => (object)value).ToArray());
                }

                UpdateRawGrid(grid, headers, rows, true);
                // The status shows the grid's actual row count after UpdateRawGrid, formatted with
                // thousands separators in the current culture.
                SetGridStatus(grid, grid.Rows.Count.ToString("N0", CultureInfo.CurrentCulture) + " ROWS • CUMULATIVE CSV", grid.Rows.Count > 0 ? Theme.Green : Theme.Muted);
                return grid.Rows.Count;
            }
            catch (Exception ex)
            {
                SetGridStatus(grid, "LOAD ERROR • " + ShortError(ex.Message), Theme.Red);
                return 0;
            }
        }

        /// <summary>
        /// Brings the grid's columns and rows in line with headers and rows in place. Columns are
        /// rebuilt only when the header list differs, rows are added or removed at the end to match
        /// the count, and a cell is assigned only when its value changed. Scroll positions and the
        /// current cell are captured before the update and restored after it.
        /// </summary>
        private void UpdateRawGrid(DataGridView grid, string[] headers, IList<object[]> rows, bool applyUsefulFormatting)
        {
            // A refresh must not rebuild DataGridView rows, steal focus, or discard column widths.
            if (grid == null) return;
            headers = headers ?? new string[0];
            rows = rows ?? new List<object[]>();
            int firstVisibleRow = -1;
            int currentRow = -1;
            int currentColumn = -1;
            int horizontalOffset = 0;
            // Each read is guarded separately because the grid can throw here in some states; a
            // failed read just leaves that position unrestored.
            try { firstVisibleRow = grid.FirstDisplayedScrollingRowIndex; } catch { }
            try { if (grid.CurrentCell != null) { currentRow = grid.CurrentCell.RowIndex; currentColumn = grid.CurrentCell.ColumnIndex; } } catch { }
            try { horizontalOffset = grid.HorizontalScrollingOffset; } catch { }

            grid.SuspendLayout();
            // Drawing and layout are suspended for the whole update, and the finally block resumes
            // both even if an update step throws.
            SetControlRedraw(grid, false);
            try
            {
                bool schemaChanged = !RawGridSchemaMatches(grid, headers);
                if (schemaChanged)
                {
                    grid.Columns.Clear();
                    for (int columnIndex = 0; columnIndex < headers.Length; columnIndex++)
                    {
                        var column = new DataGridViewTextBoxColumn();
                        column.Name = "RawColumn" + columnIndex.ToString(CultureInfo.InvariantCulture);
                        column.HeaderText = headers[columnIndex];
                        grid.Columns.Add(column);
                    }
                }
                while (grid.Rows.Count < rows.Count) grid.Rows.Add();
                while (grid.Rows.Count > rows.Count) grid.Rows.RemoveAt(checked(grid.Rows.Count - 1));
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    var values = rows[rowIndex] ?? new object[0];
                    for (int columnIndex = 0; columnIndex < headers.Length; columnIndex++)
                    {
                        var value = columnIndex < values.Length ? values[columnIndex] : string.Empty;
                        var cell = grid.Rows[rowIndex].Cells[columnIndex];
                        if (!CellValuesEqual(cell.Value, value)) cell.Value = value;
                    }
                }
                // Formatting runs only on a rebuilt schema, so widths and visibility the user
                // changed are kept across ordinary refreshes.
                if (schemaChanged && applyUsefulFormatting) ApplyUsefulColumnFormatting(grid);
            }
            finally
            {
                SetControlRedraw(grid, true);
                grid.ResumeLayout(false);
            }

            if (currentRow >= 0 && currentColumn >= 0 && currentColumn < grid.Columns.Count && grid.Rows.Count > 0)
            {
                // The saved row is clamped to the new last row. If the current cell was on row 40
                // and only 25 rows remain, row 24 becomes current.
                try { grid.CurrentCell = grid.Rows[Math.Min(currentRow, checked(grid.Rows.Count - 1))].Cells[currentColumn]; } catch { }
            }
            if (firstVisibleRow >= 0 && grid.Rows.Count > 0)
            {
                try { grid.FirstDisplayedScrollingRowIndex = Math.Min(firstVisibleRow, checked(grid.Rows.Count - 1)); } catch { }
            }
            try { grid.HorizontalScrollingOffset = horizontalOffset; } catch { }
        }

        /// <summary>
        /// Matches only when the column count is equal and every header text is identical, ordinal
        /// and case-sensitive; a renamed or reordered column forces a rebuild.
        /// </summary>
        private static bool RawGridSchemaMatches(DataGridView grid, string[] headers)
        {
            if (grid == null || headers == null || grid.Columns.Count != headers.Length) return false;
            for (int index = 0; index < headers.Length; index++)
            {
                if (!string.Equals(grid.Columns[index].HeaderText, headers[index], StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>
        /// Hides columns whose headers suggest physical file paths, the IIS log file, hosts or data
        /// quality, and right-aligns byte, bandwidth, received and request counts. It then caps
        /// each column's width by category. Hidden columns skip the later rules, so their width is
        /// never computed.
        /// </summary>
        private void ApplyUsefulColumnFormatting(DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                var header = column.HeaderText;
                // These are substring tests, so any header containing "Host" is hidden, not only
                // one named exactly Host.
                if (header.IndexOf("PhysicalFile", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.Equals("IISLogFile", StringComparison.OrdinalIgnoreCase) ||
                    header.IndexOf("Host", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.Replace(" ", string.Empty).Equals("DataQuality", StringComparison.OrdinalIgnoreCase))
                {
                    column.Visible = false;
                    continue;
                }

                // "Request" as a substring also catches headers such as Requests and
                // UploadRequests.
                if (header.IndexOf("Bytes", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.IndexOf("Bandwidth", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.IndexOf("Received", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.IndexOf("Request", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }

                // Width starts from 150; the first matching group sets the cap in priority order
                // 420, 240, then 185. A header containing both File and Time gets 420.
                int maximumWidth = 150;
                if (header.IndexOf("File", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.IndexOf("URL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.IndexOf("Uri", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.IndexOf("UserAgent", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.IndexOf("Referer", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    maximumWidth = 420;
                }
                else if (header.IndexOf("Client", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.IndexOf("Meaning", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.IndexOf("Classification", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    maximumWidth = 240;
                }
                else if (header.IndexOf("Time", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.IndexOf("Access", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    maximumWidth = 185;
                }

                int preferred;
                try
                {
                    preferred = column.GetPreferredWidth(DataGridViewAutoSizeColumnMode.DisplayedCells, true);
                }
                catch
                {
                    preferred = maximumWidth;
                }
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                // The preferred width is clamped between 72 and the cap. A URL column preferring
                // 500 pixels gets 420, and a column preferring 30 gets 72.
                column.Width = Math.Max(72, Math.Min(maximumWidth, preferred));
            }
        }

        /// <summary>
        /// Grids without a registered status label are ignored. Text is shown upper-case, and text
        /// and colour are assigned only when they differ from the current ones.
        /// </summary>
        private void SetGridStatus(DataGridView grid, string text, Color color)
        {
            Label label;
            if (!gridStatusLabels.TryGetValue(grid, out label)) return;
            string normalized = (text ?? string.Empty).ToUpperInvariant();
            if (!string.Equals(label.Text, normalized, StringComparison.Ordinal)) label.Text = normalized;
            if (label.ForeColor.ToArgb() != color.ToArgb()) label.ForeColor = color;
        }

        private void SetAllGridStatus(string text, Color color)
        {
            // Applies one status to each of the eight main grids.
            foreach (var grid in new[] { sitesGrid, filesGrid, uploadsGrid, allContentGrid, recentGrid, errorRequestsGrid, statusGrid, classificationGrid })
            {
                SetGridStatus(grid, text, color);
            }
        }

        /// <summary>
        /// Flattens line breaks and caps the message at 72 characters. A 100-character message
        /// becomes its first 69 characters plus "...", exactly 72.
        /// </summary>
        private static string ShortError(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "UNKNOWN ERROR";
            var cleaned = message.Replace("\r", " ").Replace("\n", " ").Trim();
            return cleaned.Length <= 72 ? cleaned : cleaned.Substring(0, 69) + "...";
        }

        /// <summary>
        /// Parses the aggregate CSV into TrafficRollup rows, locating fields by header name rather
        /// than position, and fills the three content grids with the top-ranked rows. Returns the
        /// total number of data rows parsed, not the number displayed. A missing file, a blank
        /// header or an empty result leaves the grids untouched and returns 0.
        /// </summary>
        private int FillContentGridsFromAggregateCsv(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return 0;
                var header = ReadFirstLine(path);
                if (string.IsNullOrWhiteSpace(header)) return 0;

                var headerParts = ParseCsvLine(header.TrimStart('\uFEFF'));
                var columnIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Header lookup ignores case, and if a header name repeats, the later column wins.
                for (int index = 0; index < headerParts.Count; index++) columnIndexes[headerParts[index]] = index;

                var source = new List<TrafficRollup>();
                // Lines equal to the header are skipped rather than the first line, so the header
                // is ignored wherever it appears within the read limit.
                foreach (var line in ReadSharedLines(path, FileAggregateCsvReadLimit))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var trimmedLine = line.TrimStart('\uFEFF');
                    if (string.Equals(trimmedLine, header.TrimStart('\uFEFF'), StringComparison.Ordinal)) continue;
                    var parts = ParseCsvLine(line);
                    var row = new TrafficRollup
                    {
                        SiteName = CsvField(parts, columnIndexes, "SiteName", "UNKNOWN SITE"),
                        UriStem = CsvField(parts, columnIndexes, "UriStem", "/"),
                        Requests = CsvLong(parts, columnIndexes, "Requests"),
                        BytesSent = CsvLong(parts, columnIndexes, "BytesSent"),
                        BytesReceived = CsvLong(parts, columnIndexes, "BytesReceived"),
                        DownloadRequests = CsvLong(parts, columnIndexes, "DownloadRequests"),
                        DownloadBytesSent = CsvLong(parts, columnIndexes, "DownloadBytesSent"),
                        UploadRequests = CsvLong(parts, columnIndexes, "UploadRequests"),
                        UploadBytesReceived = CsvLong(parts, columnIndexes, "UploadBytesReceived"),
                        SubmissionRequests = CsvLong(parts, columnIndexes, "SubmissionRequests"),
                        MetadataRequests = CsvLong(parts, columnIndexes, "MetadataRequests"),
                        ActionRequests = CsvLong(parts, columnIndexes, "ActionRequests"),
                        CacheValidationRequests = CsvLong(parts, columnIndexes, "CacheValidationRequests"),
                        PhysicalFileSizeBytes = CsvLong(parts, columnIndexes, "PhysicalFileSizeBytes"),
                        Errors4xx = CsvLong(parts, columnIndexes, "Errors"),
                        LastMethod = CsvField(parts, columnIndexes, "LastMethod", string.Empty),
                        LastStatus = CsvField(parts, columnIndexes, "LastStatus", string.Empty),
                        LastDownloadStatus = CsvField(parts, columnIndexes, "LastDownloadStatus", string.Empty),
                        LastDownloadAccess = CsvField(parts, columnIndexes, "LastDownloadAccess", string.Empty),
                        LastUploadStatus = CsvField(parts, columnIndexes, "LastUploadStatus", string.Empty),
                        LastUploadAccess = CsvField(parts, columnIndexes, "LastUploadAccess", string.Empty),
                        LastClient = CsvField(parts, columnIndexes, "LastClient", string.Empty),
                        LastAccess = CsvField(parts, columnIndexes, "LastAccess", string.Empty)
                    };
                    source.Add(row);
                }
                // With no data rows the method returns before touching the grids, leaving earlier
                // content and status in place.
                if (source.Count == 0) return 0;

                // Display the largest bounded set by transferred bytes, then requests.
                var ranked = source
                    .OrderByDescending(row => checked(row.BytesSent + row.BytesReceived))
                    .ThenByDescending(row => row.Requests)
                    .Take(LiveAggregateDisplayRowLimit)
                    .ToArray();
                // The note reports both counts. For example, with 12,000 parsed rows and a display
                // limit of 5,000 it reads "DISPLAYING 5,000 OF 12,000 FILE / URL ROWS".
                FillContentGridsFromRollups(ranked, "CUMULATIVE AGGREGATE CSV • DISPLAYING " + ranked.Length.ToString("N0", CultureInfo.CurrentCulture) + " OF " + source.Count.ToString("N0", CultureInfo.CurrentCulture) + " FILE / URL ROWS");
                return source.Count;
            }
            catch (Exception ex)
            {
                // A failure here marks only the three content grids.
                foreach (var grid in new[] { filesGrid, uploadsGrid, allContentGrid })
                {
                    SetGridStatus(grid, "AGGREGATE CSV FALLBACK ERROR • " + ShortError(ex.Message), Theme.Red);
                }
                return 0;
            }
        }

        /// <summary>
        /// Fills three grids from one set of rollups. Files lists only rows with downloads, uploads
        /// lists only rows with uploads, and all-content lists every row. Each grid is sorted
        /// descending by its main byte column, and all three get the same note as their status.
        /// </summary>
        private void FillContentGridsFromRollups(IEnumerable<TrafficRollup> source, string note)
        {
            // The source is materialised once so the three grid queries below do not each
            // enumerate it again.
            var rows = source == null ? new TrafficRollup[0] : source.ToArray();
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
            }, rows
                .Where(row => row.DownloadRequests > 0)
                .Select(row => new object[]
                {
                    row.UriStem, DescribeContentType(row.UriStem), row.DownloadRequests, row.DownloadBytesSent,
                    AverageBytesValue(row.DownloadBytesSent, row.DownloadRequests), OptionalPositiveLong(row.PhysicalFileSizeBytes), row.SiteName,
                    checked(row.Errors4xx + row.Errors5xx), FormatHttpStatus(row.LastDownloadStatus), ParseTimestampValue(row.LastDownloadAccess)
                }),
                "Sent From Server", ListSortDirection.Descending);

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
            }, rows
                .Where(row => row.UploadRequests > 0)
                .Select(row => new object[]
                {
                    row.UriStem, DescribeContentType(row.UriStem), row.UploadRequests, row.UploadBytesReceived,
                    AverageBytesValue(row.UploadBytesReceived, row.UploadRequests), row.SiteName,
                    checked(row.Errors4xx + row.Errors5xx), FormatHttpStatus(row.LastUploadStatus), ParseTimestampValue(row.LastUploadAccess)
                }),
                "Received by Server", ListSortDirection.Descending);

            // Total Origin Traffic is bytes sent plus bytes received. For example, 3,000 sent and
            // 500 received show 3,500.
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
            }, rows
                .Select(row => new object[]
                {
                    row.UriStem, DescribeContentType(row.UriStem),
                    TransferSemantics.DescribeAggregate(row.DownloadRequests, row.UploadRequests, row.SubmissionRequests, row.MetadataRequests, row.ActionRequests, row.CacheValidationRequests),
                    checked(row.BytesSent + row.BytesReceived), row.BytesSent, row.BytesReceived,
                    row.Requests, row.SiteName, checked(row.Errors4xx + row.Errors5xx), ParseTimestampValue(row.LastAccess)
                }),
                "Total Origin Traffic", ListSortDirection.Descending);

            // The note is set after all three fills, so it replaces any status the fills left on
            // these grids.
            SetGridStatus(filesGrid, note, Theme.Ice);
            SetGridStatus(uploadsGrid, note, Theme.Ice);
            SetGridStatus(allContentGrid, note, Theme.Ice);
        }
    }
}
