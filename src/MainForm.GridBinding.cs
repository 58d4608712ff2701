/*
 * Rebuilds summary grids from recent rows of a per-request CSV when the aggregate data for those
 * grids is missing, and writes rows into DataGridViews in a way that survives repeated refreshes.
 * Each detail row is folded into per-site and per-site-and-URI rollups plus status and
 * classification tallies, and only the grids flagged as missing are filled. The fill routine keeps
 * existing columns when the schema matches, writes only changed cells, reapplies the per-grid sort
 * held in gridSortStates, and then restores the current cell, first visible row and horizontal
 * scroll by matching first-column text. Header clicks update that same sort state, and cell
 * formatting renders each value by the GridValueKind stored in its column's Tag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace CynoVan.IISMonitor
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Each flag chooses one target, and targets whose flag is false are left alone. Any
        /// exception, though, marks all six grids with an error status, including grids that were
        /// not requested.
        /// </summary>
        private void FillMissingAggregatesFromCompletedRequests(
            string path,
            bool sitesMissing,
            bool filesMissing,
            bool statusesMissing,
            bool classificationsMissing)
        {
            try
            {
                // The header is read on its own because the tail lines may not include the first
                // line of the file. A blank header gives no column map, so the method returns and
                // leaves every grid as it was.
                string header = ReadFirstLine(path);
                if (string.IsNullOrWhiteSpace(header)) return;
                List<string> lines = ReadTailLines(path, LegacyAggregateFallbackRowLimit);
                // A leading byte-order mark is stripped so that the first column name still
                // matches lookups such as "SiteName". Names are matched case-insensitively, and if
                // a header name repeats, the later index wins.
                List<string> headerFields = ParseCsvLine(header.TrimStart('\uFEFF'));
                Dictionary<string, int> columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < headerFields.Count; i++) columns[headerFields[i]] = i;

                Dictionary<string, TrafficRollup> sites = new Dictionary<string, TrafficRollup>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, TrafficRollup> files = new Dictionary<string, TrafficRollup>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, long> statusCounts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, long> classificationCounts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                int sourceRows = 0;

                foreach (string rawLine in lines)
                {
                    if (string.IsNullOrWhiteSpace(rawLine)) continue;
                    // The header text can appear among the tail lines, for example when the file
                    // is short, so it is skipped rather than counted as a request.
                    if (string.Equals(rawLine.TrimStart('\uFEFF'), header, StringComparison.Ordinal)) continue;
                    List<string> fields = ParseCsvLine(rawLine);
                    // Missing or blank fields fall back to defaults, so every row without a site
                    // name is pooled under "UNKNOWN SITE".
                    string siteName = CsvField(fields, columns, "SiteName", "UNKNOWN SITE");
                    string uri = CsvField(fields, columns, "UriStem", "/");
                    string method = CsvField(fields, columns, "Method", string.Empty);
                    string status = CsvField(fields, columns, "HttpStatus", "UNKNOWN");
                    string classification = CsvField(fields, columns, "RequestClassification", "STANDARD_OR_UNCLASSIFIED");
                    string accessTime = CsvField(fields, columns, "TimestampLocal", string.Empty);
                    // OriginalClientIP is preferred, and SocketClientIP is used only when
                    // OriginalClientIP is absent or blank.
                    string client = CsvField(fields, columns, "OriginalClientIP", CsvField(fields, columns, "SocketClientIP", string.Empty));
                    // Missing or unparsable byte counts become 0 through CsvLong, so a bad row
                    // still counts as a request.
                    long sentBytes = CsvLong(fields, columns, "BytesSent");
                    long receivedBytes = CsvLong(fields, columns, "BytesReceived");
                    long physicalFileSize = CsvLong(fields, columns, "PhysicalFileSizeBytes");
                    int statusNumber;
                    // A non-numeric status such as "UNKNOWN" leaves statusNumber at 0. The row
                    // then adds to neither error counter, but its text is still tallied in
                    // statusCounts.
                    int.TryParse(status, NumberStyles.Integer, CultureInfo.InvariantCulture, out statusNumber);

                    string siteKey = siteName;
                    TrafficRollup siteRow;
                    if (!sites.TryGetValue(siteKey, out siteRow))
                    {
                        siteRow = new TrafficRollup { SiteName = siteName };
                        sites.Add(siteKey, siteRow);
                    }
                    // The site rollup passes 0 for the file size, so the site rollup never takes a
                    // physical size.
                    UpdateRollup(siteRow, sentBytes, receivedBytes, statusNumber, status, method, client, accessTime, 0L);

                    string fileKey = siteKey + "\u001F" + uri;
                    TrafficRollup fileRow;
                    if (!files.TryGetValue(fileKey, out fileRow))
                    {
                        fileRow = new TrafficRollup { SiteName = siteName, UriStem = uri };
                        files.Add(fileKey, fileRow);
                    }
                    UpdateRollup(fileRow, sentBytes, receivedBytes, statusNumber, status, method, client, accessTime, physicalFileSize);

                    long count;
                    // TryGetValue leaves count at 0 for a new key, so the first occurrence stores
                    // 1.
                    statusCounts.TryGetValue(status, out count);
                    statusCounts[status] = count + 1L;
                    classificationCounts.TryGetValue(classification, out count);
                    classificationCounts[classification] = count + 1L;
                    sourceRows++;
                }

                // The note reports how many rows were actually counted, with group separators from
                // the current culture (for example 12,345), and skipped blank and header lines are
                // excluded.
                string fallbackNote = "BOUNDED FALLBACK • LATEST " + sourceRows.ToString("N0", CultureInfo.CurrentCulture) + " RETAINED DETAIL ROWS • AGGREGATE CSV REMAINS AUTHORITATIVE";

                if (sitesMissing)
                {
                    // Rows are handed over ordered by bytes sent, then by requests. This order
                    // only shows until a sort header is set for the grid, because the fill
                    // reapplies any remembered sort.
                    FillGridFromValues(sitesGrid,
                        new[] { "IIS Site Name", "Requests", "BytesSent", "BytesReceived", "Errors4xx", "Errors5xx", "LastAccess" },
                        sites.Values.OrderByDescending(row => row.BytesSent).ThenByDescending(row => row.Requests).Select(row =>
                            new object[] { row.SiteName, row.Requests, row.BytesSent, row.BytesReceived, row.Errors4xx, row.Errors5xx, row.LastAccess }));
                    SetGridStatus(sitesGrid, fallbackNote, Theme.Ice);
                }

                if (filesMissing)
                {
                    FillContentGridsFromRollups(files.Values, fallbackNote);
                }

                if (statusesMissing)
                {
                    FillGridFromValues(statusGrid, new[] { "HttpStatus", "Requests" },
                        statusCounts.OrderByDescending(pair => pair.Value).Select(pair => new object[] { pair.Key, pair.Value }));
                    SetGridStatus(statusGrid, fallbackNote, Theme.Ice);
                }

                if (classificationsMissing)
                {
                    FillGridFromValues(classificationGrid, new[] { "Classification", "Requests" },
                        classificationCounts.OrderByDescending(pair => pair.Value).Select(pair => new object[] { pair.Key, pair.Value }));
                    SetGridStatus(classificationGrid, fallbackNote, Theme.Ice);
                }
            }
            catch (Exception ex)
            {
                // The error is shown on every grid so the user sees the failure wherever they are
                // looking.
                foreach (DataGridView grid in new[] { sitesGrid, filesGrid, uploadsGrid, allContentGrid, statusGrid, classificationGrid })
                {
                    SetGridStatus(grid, "FALLBACK ERROR • " + ShortError(ex.Message), Theme.Red);
                }
            }
        }

        /// <summary>
        /// Adds one request to a rollup and clamps negative byte counts to 0. Transfer kinds are
        /// matched by the exact text DescribeRequest returns, and any other text adds only to the
        /// totals. The Last* fields are overwritten on every call, so they reflect the last row
        /// processed in file order, not the newest timestamp.
        /// </summary>
        private static void UpdateRollup(TrafficRollup row, long bytesSent, long bytesReceived, int statusNumber, string status, string method, string client, string access, long physicalFileSize)
        {
            row.Requests++;
            row.BytesSent += Math.Max(0L, bytesSent);
            row.BytesReceived += Math.Max(0L, bytesReceived);
            string transferKind = TransferSemantics.DescribeRequest(method, status);
            if (transferKind == "Download from server")
            {
                row.DownloadRequests++;
                row.DownloadBytesSent += Math.Max(0L, bytesSent);
                row.LastDownloadStatus = status;
                row.LastDownloadAccess = access;
            }
            else if (transferKind == "Upload to server")
            {
                row.UploadRequests++;
                row.UploadBytesReceived += Math.Max(0L, bytesReceived);
                row.LastUploadStatus = status;
                row.LastUploadAccess = access;
            }
            else if (transferKind == "API / form submission")
            {
                row.SubmissionRequests++;
            }
            else if (transferKind == "Metadata / capability check")
            {
                row.MetadataRequests++;
            }
            else if (transferKind == "WebDAV action")
            {
                row.ActionRequests++;
            }
            else if (transferKind == "Cache validation" || transferKind == "Header / cache check")
            {
                row.CacheValidationRequests++;
            }
            // A zero or negative size keeps the previous value, so the last positive size seen
            // wins.
            if (physicalFileSize > 0L) row.PhysicalFileSizeBytes = physicalFileSize;
            // Both ranges are inclusive, so 404 counts as 4xx and 503 as 5xx. A status of 0 from
            // unparsable text counts as neither.
            if (statusNumber >= 400 && statusNumber <= 499) row.Errors4xx++;
            if (statusNumber >= 500 && statusNumber <= 599) row.Errors5xx++;
            row.LastStatus = status;
            row.LastMethod = method;
            row.LastClient = client;
            row.LastAccess = access;
        }

        /// <summary>
        /// Each column's kind is inferred from its header, with width 150 and no fill. An empty
        /// default sort header means ApplyGridSort does nothing until the user clicks a column.
        /// </summary>
        private void FillGridFromValues(DataGridView grid, string[] headers, IEnumerable<object[]> rows)
        {
            FillGridFromValues(
                grid,
                headers.Select(header => Column(header, InferGridValueKind(header), 150, false)).ToArray(),
                rows,
                string.Empty,
                ListSortDirection.Ascending);
        }

        /// <summary>
        /// Before anything changes, the first visible row and the current cell are remembered by
        /// their first-column text, because sorting can move rows. Each capture has its own try
        /// block, so a failure in one does not stop the others.
        /// </summary>
        private void FillGridFromValues(DataGridView grid, GridColumnSpec[] columns, IEnumerable<object[]> rows, string defaultSortHeader, ListSortDirection defaultDirection)
        {
            // A null row source empties the grid.
            List<object[]> values = rows == null ? new List<object[]>() : rows.ToList();
            string keyToPreserve = null;
            string currentKey = null;
            int currentColumn = -1;
            int oldHorizontal = 0;

            try
            {
                int firstRow = grid.FirstDisplayedScrollingRowIndex;
                if (firstRow >= 0 && firstRow < grid.Rows.Count && grid.Columns.Count > 0)
                {
                    keyToPreserve = Convert.ToString(grid.Rows[firstRow].Cells[0].Value, CultureInfo.InvariantCulture);
                }
            }
            catch { }

            try
            {
                if (grid.CurrentCell != null && grid.CurrentCell.RowIndex >= 0 && grid.CurrentCell.RowIndex < grid.Rows.Count && grid.Columns.Count > 0)
                {
                    currentKey = Convert.ToString(grid.Rows[grid.CurrentCell.RowIndex].Cells[0].Value, CultureInfo.InvariantCulture);
                    currentColumn = grid.CurrentCell.ColumnIndex;
                }
            }
            catch { }

            try { oldHorizontal = grid.HorizontalScrollingOffset; } catch { }

            // Layout is suspended and redraw is turned off while cells change. The finally block
            // turns both back on even if the update throws.
            grid.SuspendLayout();
            SetControlRedraw(grid, false);
            try
            {
                // Columns are rebuilt only when header, kind or fill differs, so a plain refresh
                // keeps user column widths. Existing rows are then reused: for example, 10 rows
                // and 7 values remove the last 3 rows.
                if (!GridSchemaMatches(grid, columns))
                {
                    ConfigureGridColumns(grid, columns);
                }

                while (grid.Rows.Count < values.Count) grid.Rows.Add();
                while (grid.Rows.Count > values.Count) grid.Rows.RemoveAt(grid.Rows.Count - 1);

                for (int r = 0; r < values.Count; r++)
                {
                    // A null row is treated as empty. Short arrays leave their trailing cells
                    // null, and values beyond the column count are ignored.
                    object[] value = values[r] ?? new object[0];
                    for (int c = 0; c < columns.Length; c++)
                    {
                        object next = c < value.Length ? value[c] : null;
                        DataGridViewCell cell = grid.Rows[r].Cells[c];
                        // Unchanged cells are not reassigned, so a refresh rewrites only the
                        // values that actually changed.
                        if (!CellValuesEqual(cell.Value, next))
                        {
                            cell.Value = next;
                        }
                    }
                }

                GridSortState state;
                // The default is used only on the first fill or when no header is set, so a sort
                // the user chose persists across refreshes.
                if (!gridSortStates.TryGetValue(grid, out state) || string.IsNullOrWhiteSpace(state.Header))
                {
                    state = new GridSortState { Header = defaultSortHeader, Direction = defaultDirection };
                    gridSortStates[grid] = state;
                }
                // Sorting after writing means row order no longer follows the order of values,
                // which is why the saved selection and scroll are restored by key.
                ApplyGridSort(grid, state);
            }
            finally
            {
                SetControlRedraw(grid, true);
                grid.ResumeLayout(false);
            }

            // The current cell is restored only if its key still exists, and it goes to the first
            // row with that key. If the row is gone, the cell grid.Sort or Rows.Add left current
            // is kept.
            if (!string.IsNullOrWhiteSpace(currentKey) && currentColumn >= 0 && currentColumn < grid.Columns.Count)
            {
                int selectedRow = FindGridRowByKey(grid, currentKey);
                if (selectedRow >= 0)
                {
                    try { grid.CurrentCell = grid.Rows[selectedRow].Cells[currentColumn]; } catch { }
                }
            }
            if (!string.IsNullOrWhiteSpace(keyToPreserve))
            {
                int newRow = FindGridRowByKey(grid, keyToPreserve);
                if (newRow >= 0)
                {
                    try { grid.FirstDisplayedScrollingRowIndex = newRow; } catch { }
                }
            }
            // The horizontal offset is restored last, after the row changes that could reset it.
            try { grid.HorizontalScrollingOffset = oldHorizontal; } catch { }
        }

        /// <summary>
        /// The check compares column count, header text (case-sensitive), kind read from Tag (an
        /// untagged column counts as Text) and fill mode. Width is not compared, so a width change
        /// alone never triggers a rebuild.
        /// </summary>
        private static bool GridSchemaMatches(DataGridView grid, GridColumnSpec[] columns)
        {
            if (grid.Columns.Count != columns.Length) return false;
            for (int i = 0; i < columns.Length; i++)
            {
                DataGridViewColumn actual = grid.Columns[i];
                GridColumnSpec expected = columns[i];
                GridValueKind kind = actual.Tag is GridValueKind ? (GridValueKind)actual.Tag : GridValueKind.Text;
                if (!string.Equals(actual.HeaderText, expected.Header, StringComparison.Ordinal) || kind != expected.Kind) return false;
                if (expected.Fill != (actual.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)) return false;
            }
            return true;
        }

        /// <summary>
        /// Tag holds the kind, which is read later by the schema check, the sorting and the cell
        /// formatting. Programmatic sort mode leaves header clicks to Grid_ColumnHeaderMouseClick.
        /// </summary>
        private static void ConfigureGridColumns(DataGridView grid, GridColumnSpec[] columns)
        {
            grid.Columns.Clear();
            for (int i = 0; i < columns.Length; i++)
            {
                GridColumnSpec spec = columns[i];
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
                col.Name = "Column" + i.ToString(CultureInfo.InvariantCulture);
                col.HeaderText = spec.Header;
                col.Tag = spec.Kind;
                col.SortMode = DataGridViewColumnSortMode.Programmatic;
                // A fill column gets a minimum of 220; any other column gets the smaller of 72 and
                // its width, so 150 gives 72 and 50 gives 50.
                col.MinimumWidth = spec.Fill ? 220 : Math.Min(72, spec.Width);
                if (spec.Fill)
                {
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    col.FillWeight = 100f;
                }
                else
                {
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    col.Width = spec.Width;
                }
                // Only numeric kinds are right-aligned; Text, Timestamp and Operation keep the
                // default alignment.
                if (spec.Kind == GridValueKind.Integer || spec.Kind == GridValueKind.Bytes || spec.Kind == GridValueKind.OptionalBytes ||
                    spec.Kind == GridValueKind.Duration || spec.Kind == GridValueKind.Decimal)
                {
                    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                grid.Columns.Add(col);
            }
        }

        /// <summary>
        /// The string fallback treats values of different types as equal when their invariant text
        /// matches. For example, boxed int 5 and long 5 fail Equals but both render as "5".
        /// </summary>
        private static bool CellValuesEqual(object left, object right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null) return false;
            return left.Equals(right) || string.Equals(
                Convert.ToString(left, CultureInfo.InvariantCulture),
                Convert.ToString(right, CultureInfo.InvariantCulture),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the first row whose first-column text matches exactly (ordinal), or -1 when the
        /// grid has no columns, the key is blank or nothing matches.
        /// </summary>
        private static int FindGridRowByKey(DataGridView grid, string key)
        {
            if (grid == null || grid.Columns.Count == 0 || string.IsNullOrWhiteSpace(key)) return -1;
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                string rowKey = Convert.ToString(grid.Rows[i].Cells[0].Value, CultureInfo.InvariantCulture);
                if (string.Equals(rowKey, key, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        private static GridColumnSpec Column(string header, GridValueKind kind, int width)
        {
            return new GridColumnSpec(header, kind, width, false);
        }

        private static GridColumnSpec Column(string header, GridValueKind kind, int width, bool fill)
        {
            return new GridColumnSpec(header, kind, width, fill);
        }

        /// <summary>
        /// The order of the checks matters: "BytesSent" becomes Bytes before "Request" is tested,
        /// "Errors4xx" is Integer because of "Error", and "LastAccess" is Timestamp. Decimal,
        /// OptionalBytes and Operation are never inferred, so they need explicit column specs.
        /// </summary>
        private static GridValueKind InferGridValueKind(string header)
        {
            string h = header ?? string.Empty;
            if (h.IndexOf("Bytes", StringComparison.OrdinalIgnoreCase) >= 0 || h.IndexOf("Transfer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                h.IndexOf("Bandwidth", StringComparison.OrdinalIgnoreCase) >= 0) return GridValueKind.Bytes;
            if (h.IndexOf("Request", StringComparison.OrdinalIgnoreCase) >= 0 || h.Equals("4xx", StringComparison.OrdinalIgnoreCase) ||
                h.Equals("5xx", StringComparison.OrdinalIgnoreCase) || h.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0) return GridValueKind.Integer;
            if (h.IndexOf("TimeMs", StringComparison.OrdinalIgnoreCase) >= 0 || h.IndexOf("Duration", StringComparison.OrdinalIgnoreCase) >= 0) return GridValueKind.Duration;
            if (h.IndexOf("Access", StringComparison.OrdinalIgnoreCase) >= 0 || h.Equals("Time", StringComparison.OrdinalIgnoreCase)) return GridValueKind.Timestamp;
            return GridValueKind.Text;
        }

        /// <summary>
        /// Clicking the same header again (case-insensitive) flips the direction. A different
        /// header starts Text and Operation columns ascending and every other kind descending, so
        /// the largest numbers or newest times come first.
        /// </summary>
        private void Grid_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid == null || e.ColumnIndex < 0 || e.ColumnIndex >= grid.Columns.Count) return;
            DataGridViewColumn column = grid.Columns[e.ColumnIndex];
            GridSortState state;
            if (!gridSortStates.TryGetValue(grid, out state)) state = new GridSortState();
            if (string.Equals(state.Header, column.HeaderText, StringComparison.OrdinalIgnoreCase))
            {
                state.Direction = state.Direction == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            }
            else
            {
                state.Header = column.HeaderText;
                GridValueKind kind = column.Tag is GridValueKind ? (GridValueKind)column.Tag : GridValueKind.Text;
                state.Direction = kind == GridValueKind.Text || kind == GridValueKind.Operation ? ListSortDirection.Ascending : ListSortDirection.Descending;
            }
            gridSortStates[grid] = state;
            ApplyGridSort(grid, state);
        }

        /// <summary>
        /// The column is found by header text, ignoring case. An empty grid, a blank header or a
        /// header that is not present does nothing. The sort glyph is set only when Sort returns
        /// without an exception.
        /// </summary>
        private static void ApplyGridSort(DataGridView grid, GridSortState state)
        {
            if (grid == null || state == null || string.IsNullOrWhiteSpace(state.Header) || grid.Rows.Count == 0) return;
            DataGridViewColumn column = grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => string.Equals(c.HeaderText, state.Header, StringComparison.OrdinalIgnoreCase));
            if (column == null) return;
            try
            {
                grid.Sort(column, state.Direction);
                column.HeaderCell.SortGlyphDirection = state.Direction == ListSortDirection.Ascending ? SortOrder.Ascending : SortOrder.Descending;
            }
            catch { }
        }

        /// <summary>
        /// Only the displayed text changes; cell values stay raw, so sorting and key lookups see
        /// the original numbers. A value that fails to convert is caught and keeps its default
        /// display.
        /// </summary>
        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid == null || e.ColumnIndex < 0 || e.ColumnIndex >= grid.Columns.Count || e.Value == null) return;
            GridValueKind kind = grid.Columns[e.ColumnIndex].Tag is GridValueKind ? (GridValueKind)grid.Columns[e.ColumnIndex].Tag : GridValueKind.Text;
            try
            {
                if (kind == GridValueKind.Bytes)
                {
                    e.Value = FormatBytes(Convert.ToDouble(e.Value, CultureInfo.InvariantCulture));
                    e.FormattingApplied = true;
                }
                else if (kind == GridValueKind.OptionalBytes)
                {
                    long value = Convert.ToInt64(e.Value, CultureInfo.InvariantCulture);
                    // Zero or negative sizes show "Not resolved" instead of a byte figure.
                    e.Value = value > 0L ? FormatBytes(value) : "Not resolved";
                    e.FormattingApplied = true;
                }
                else if (kind == GridValueKind.Integer)
                {
                    // 1234567 shows as "1,234,567" under an en-US culture.
                    e.Value = Convert.ToInt64(e.Value, CultureInfo.InvariantCulture).ToString("N0", CultureInfo.CurrentCulture);
                    e.FormattingApplied = true;
                }
                else if (kind == GridValueKind.Duration)
                {
                    // 1532.6 rounds to "1,533 ms".
                    e.Value = Convert.ToDouble(e.Value, CultureInfo.InvariantCulture).ToString("N0", CultureInfo.CurrentCulture) + " ms";
                    e.FormattingApplied = true;
                }
                else if (kind == GridValueKind.Decimal)
                {
                    e.Value = Convert.ToDouble(e.Value, CultureInfo.InvariantCulture).ToString("N3", CultureInfo.CurrentCulture);
                    e.FormattingApplied = true;
                }
                else if (kind == GridValueKind.Timestamp)
                {
                    // Text timestamps are parsed with the current culture. Text that does not
                    // parse throws, is caught, and stays as it was. The output uses a fixed
                    // month/day pattern with the culture's AM/PM designator.
                    DateTime time = e.Value is DateTime ? (DateTime)e.Value : DateTime.Parse(Convert.ToString(e.Value, CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);
                    e.Value = time.ToString("M/d/yyyy h:mm:ss tt", CultureInfo.CurrentCulture);
                    e.FormattingApplied = true;
                }
                else if (kind == GridValueKind.Operation)
                {
                    // Operation cells keep their text and only change color. "Upload" is checked
                    // first, so text naming both upload and download is shown in amber.
                    string text = Convert.ToString(e.Value, CultureInfo.CurrentCulture) ?? string.Empty;
                    if (text.IndexOf("Upload", StringComparison.OrdinalIgnoreCase) >= 0) e.CellStyle.ForeColor = Theme.Amber;
                    else if (text.IndexOf("Download", StringComparison.OrdinalIgnoreCase) >= 0) e.CellStyle.ForeColor = Theme.Green;
                    else if (text.IndexOf("Cache", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Metadata", StringComparison.OrdinalIgnoreCase) >= 0) e.CellStyle.ForeColor = Theme.Muted;
                    else e.CellStyle.ForeColor = Theme.Ice;
                }
            }
            catch { }
        }

        /// <summary>
        /// WM_SETREDRAW is skipped while the control has no handle, so this call never forces one
        /// to be created. Turning redraw back on invalidates the control and its children so they
        /// repaint at once.
        /// </summary>
        private static void SetControlRedraw(Control control, bool enabled)
        {
            if (control == null || control.IsDisposed || !control.IsHandleCreated) return;
            SendMessage(control.Handle, WM_SETREDRAW, enabled ? new IntPtr(1) : IntPtr.Zero, IntPtr.Zero);
            if (enabled) control.Invalidate(true);
        }

        /// <summary>
        /// Returns the fallback when the column is unknown, the row is too short for that index, or
        /// the field is blank. Non-blank text is returned untrimmed.
        /// </summary>
        private static string CsvField(List<string> fields, Dictionary<string, int> index, string name, string fallback)
        {
            int i;
            if (!index.TryGetValue(name, out i) || i < 0 || i >= fields.Count || string.IsNullOrWhiteSpace(fields[i])) return fallback;
            return fields[i];
        }

        /// <summary>
        /// Blank or missing fields become "0". Text such as "12.5" or "abc" fails the integer parse
        /// and also yields 0.
        /// </summary>
        private static long CsvLong(List<string> fields, Dictionary<string, int> index, string name)
        {
            long value;
            if (!long.TryParse(CsvField(fields, index, name, "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return 0L;
            return value;
        }

        /// <summary>
        /// A non-empty Http5xxAffectedSites metric wins. Otherwise names are gathered from the
        /// comma lists of LiveStatuses rows whose status is 500 to 599, trimmed, de-duplicated
        /// ignoring case, and sorted. For example, "b, A" and "a,C" yield "A, b, C", because
        /// Distinct keeps the first spelling of a name.
        /// </summary>
        private static string GetAffectedErrorSites(Dictionary<string, object> metrics)
        {
            string direct = GetString(metrics, "Http5xxAffectedSites", string.Empty).Trim();
            if (direct.Length > 0) return direct;

            List<string> names = new List<string>();
            foreach (Dictionary<string, object> status in LiveTableBridge.GetRows(metrics, "LiveStatuses"))
            {
                // A row without HttpStatus is read as "0".
                int code = ParseIntegerValue(LiveTableBridge.GetString(status, "HttpStatus", "0"));
                if (code < 500 || code > 599) continue;
                string affected = LiveTableBridge.GetString(status, "AffectedSites", string.Empty);
                names.AddRange(affected.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim()));
            }
            string combined = string.Join(", ",
                names.Where(name => name.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                     .ToArray());
            // An empty result is replaced by readable text, so the caller never gets an empty
            // string.
            return combined.Length == 0 ? "not yet identified" : combined;
        }
    }
}
