/*
 * Provides the main form's helper types and routines: row and column descriptors for grids, list
 * items whose ToString supplies the display text, a per-key traffic counter record, a performance
 * chart loader, bounded file readers that share access, a CSV splitter, accessors for the metrics
 * dictionary, display formatters, and timer and lifecycle handlers. Chart refresh runs from the
 * metrics dictionary through GetString to the CSV path, then through ReadFirstLine, ReadTailLines
 * and ParseCsvLine, then CsvNullableDouble, and finally AddChartSample and ConfigureChartAxes. The
 * chartLoadedPath, chartLoadedLength and chartLoadedWriteUtc fields remember the last file loaded
 * successfully, so an unchanged file is not parsed again. Load starts license checking, and Shown
 * then starts the dashboard refresh timers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Globalization;
using System.ComponentModel;

namespace CynoVan.IISMonitor
{
    internal sealed partial class MainForm : Form
    {
        private enum GridValueKind
        {
            Text,
            Integer,
            Bytes,
            OptionalBytes,
            Duration,
            Decimal,
            Timestamp,
            Operation
        }

        /// <summary>
        /// Immutable description of one grid column: its header text, the GridValueKind of its
        /// values, its width, and whether it fills the remaining space.
        /// </summary>
        private sealed class GridColumnSpec
        {
            internal readonly string Header;
            internal readonly GridValueKind Kind;
            internal readonly int Width;
            internal readonly bool Fill;

            internal GridColumnSpec(string header, GridValueKind kind, int width, bool fill)
            {
                Header = header;
                Kind = kind;
                Width = width;
                Fill = fill;
            }
        }

        /// <summary>
        /// Mutable record of the current grid sort; Header starts as an empty string rather than
        /// null.
        /// </summary>
        private sealed class GridSortState
        {
            internal ListSortDirection Direction;
            internal string Header = string.Empty;
        }

        /// <summary>
        /// Describes one log that can be shown; ToString returns Title, so list controls display
        /// the title.
        /// </summary>
        private sealed class LogDefinition
        {
            internal readonly string Title;
            internal readonly string FileName;
            internal readonly bool IsCsv;

            internal LogDefinition(string title, string fileName, bool isCsv)
            {
                Title = title;
                FileName = fileName;
                IsCsv = isCsv;
            }

            public override string ToString()
            {
                return Title;
            }
        }

        /// <summary>
        /// One selectable session whose list text is Display and whose file location is Path.
        /// </summary>
        private sealed class SessionChoice
        {
            internal readonly string Display;
            internal readonly string Path;

            internal SessionChoice(string display, string path)
            {
                Display = display;
                Path = path;
            }

            public override string ToString()
            {
                return Display;
            }
        }

        /// <summary>
        /// One storage entry with its size in bytes, whether it is a directory, and whether it is
        /// active; list controls show Display.
        /// </summary>
        private sealed class MonitorStorageItem
        {
            internal readonly string Display;
            internal readonly string Path;
            internal readonly long Bytes;
            internal readonly bool IsDirectory;
            internal readonly bool IsActive;

            internal MonitorStorageItem(string display, string path, long bytes, bool isDirectory, bool isActive)
            {
                Display = display;
                Path = path;
                Bytes = bytes;
                IsDirectory = isDirectory;
                IsActive = isActive;
            }

            public override string ToString()
            {
                return Display;
            }
        }

        /// <summary>
        /// Mutable accumulator of counters for one site or URL; the Last* strings keep the most
        /// recent value written and start empty, not null.
        /// </summary>
        private sealed class TrafficRollup
        {
            internal long Requests;
            internal long BytesSent;
            internal long BytesReceived;
            internal long DownloadRequests;
            internal long DownloadBytesSent;
            internal long UploadRequests;
            internal long UploadBytesReceived;
            internal long SubmissionRequests;
            internal long MetadataRequests;
            internal long ActionRequests;
            internal long CacheValidationRequests;
            internal long PhysicalFileSizeBytes;
            internal long Errors4xx;
            internal long Errors5xx;
            internal string SiteName = string.Empty;
            internal string UriStem = string.Empty;
            internal string LastMethod = string.Empty;
            internal string LastStatus = string.Empty;
            internal string LastDownloadStatus = string.Empty;
            internal string LastDownloadAccess = string.Empty;
            internal string LastUploadStatus = string.Empty;
            internal string LastUploadAccess = string.Empty;
            internal string LastClient = string.Empty;
            internal string LastAccess = string.Empty;
        }

        /// <summary>
        /// Rebuilds all three charts from the newest rows of the performance CSV named by the
        /// "PerformanceCsv" metric, keeping only the 15 minutes before the newest row and at most
        /// 300 points.
        /// </summary>
        private void RefreshChartsFromPerformanceCsv(Dictionary<string, object> metrics)
        {
            string performanceCsv = GetString(metrics, "PerformanceCsv", string.Empty);
            // With no path or a missing file the method returns, and the charts keep what they
            // already show.
            if (string.IsNullOrWhiteSpace(performanceCsv) || !File.Exists(performanceCsv)) { return; }

            try
            {
                FileInfo fileInfo = new FileInfo(performanceCsv);
                // Skips the work when the path (ignoring case), length and last write time all
                // match the last successful load; the cache is written only at the end, so a
                // failed load is tried again on the next call.
                if (string.Equals(performanceCsv, chartLoadedPath, StringComparison.OrdinalIgnoreCase) &&
                    fileInfo.Length == chartLoadedLength && fileInfo.LastWriteTimeUtc == chartLoadedWriteUtc) { return; }

                // Maps each header name to its column index without regard to case; if a name
                // appears twice, the later column wins.
                List<string> header = ParseCsvLine(ReadFirstLine(performanceCsv));
                Dictionary<string, int> index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < header.Count; i++) { index[header[i]] = i; }

                List<Tuple<DateTime, double?[]>> samples = new List<Tuple<DateTime, double?[]>>();
                // Reads only the last 340 lines. When the file is short the header line is among
                // them, but its Timestamp field does not parse as a date, so the loop skips it
                // like any other malformed row.
                foreach (string line in ReadTailLines(performanceCsv, 340))
                {
                    List<string> fields = ParseCsvLine(line);
                    DateTime timestamp;
                    if (!DateTime.TryParse(CsvField(fields, index, "Timestamp", string.Empty), null, DateTimeStyles.RoundtripKind, out timestamp)) { continue; }

                    // The order matters: indexes 0–1 go to the network chart, 2–3 to the load
                    // chart and 4–5 to the resource chart.
                    double?[] values = new double?[]
                    {
                        CsvNullableDouble(fields, index, "PhysicalNICOutboundMbps"),
                        CsvNullableDouble(fields, index, "PhysicalNICInboundMbps"),
                        CsvNullableDouble(fields, index, "RequestsPerSecond"),
                        CsvConnectionsForChart(fields, index),
                        CsvNullableDouble(fields, index, "SystemCpuPercent"),
                        CsvNullableDouble(fields, index, "DiskLatencyMs")
                    };
                    // RoundtripKind keeps any UTC or offset marker; ToLocalTime then converts to
                    // local time for the axis, and a timestamp with no zone is treated as UTC.
                    samples.Add(Tuple.Create(timestamp.ToLocalTime(), values));
                }

                if (samples.Count == 0) { return; }
                // The window is measured from the newest sample, not from the clock, so an idle
                // file still shows its last 15 minutes; with a newest row at 10:30 the cutoff is
                // 10:15.
                DateTime newest = samples.Max(sample => sample.Item1);
                DateTime cutoff = newest.AddMinutes(-15);
                samples = samples.Where(sample => sample.Item1 >= cutoff).OrderBy(sample => sample.Item1).ToList();
                if (samples.Count > 300) { samples = samples.Skip(samples.Count - 300).ToList(); }

                // Layout and redraw are suspended on every chart while the points are rebuilt, and
                // the finally block turns them back on even if filling fails.
                Chart[] charts = new Chart[] { networkChart, loadChart, resourceChart };
                foreach (Chart chart in charts)
                {
                    chart.SuspendLayout();
                    SetControlRedraw(chart, false);
                }

                try
                {
                    foreach (Chart chart in charts)
                    {
                        // Every series is cleared and refilled from the start, so a point never
                        // appears twice across refreshes.
                        foreach (Series series in chart.Series) { series.Points.Clear(); }
                    }

                    foreach (Tuple<DateTime, double?[]> sample in samples)
                    {
                        AddChartSample(networkChart, sample.Item1, new double?[] { sample.Item2[0], sample.Item2[1] });
                        AddChartSample(loadChart, sample.Item1, new double?[] { sample.Item2[2], sample.Item2[3] });
                        AddChartSample(resourceChart, sample.Item1, new double?[] { sample.Item2[4], sample.Item2[5] });
                    }
                    // After sorting, samples[0] is the oldest kept row, and newest marks the right
                    // edge of each X axis.
                    foreach (Chart chart in charts) { ConfigureChartAxes(chart, samples[0].Item1, newest); }
                }
                finally
                {
                    foreach (Chart chart in charts)
                    {
                        SetControlRedraw(chart, true);
                        chart.ResumeLayout(false);
                        chart.Invalidate();
                    }
                }

                chartLoadedPath = performanceCsv;
                chartLoadedLength = fileInfo.Length;
                chartLoadedWriteUtc = fileInfo.LastWriteTimeUtc;
            }
            catch
            {
                // Keep the previous bounded chart sample if the CSV is mid-flush or rotates.
            }
        }

        /// <summary>
        /// Returns null for a missing column, empty text, unparsable text, NaN or infinity, and
        /// clamps negative numbers to 0. For example "-3.5" becomes 0, "abc" becomes null, and
        /// "1,234" becomes 1234 under NumberStyles.Any with the invariant culture.
        /// </summary>
        private static double? CsvNullableDouble(List<string> fields, Dictionary<string, int> index, string name)
        {
            string value = CsvField(fields, index, name, string.Empty);
            double parsed;
            if (!double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ||
                double.IsNaN(parsed) || double.IsInfinity(parsed))
            {
                return null;
            }
            return Math.Max(0d, parsed);
        }

        /// <summary>
        /// Supplies the connections series from the CurrentConnections column.
        /// </summary>
        private static double? CsvConnectionsForChart(List<string> fields, Dictionary<string, int> index)
        {
            return CsvNullableDouble(fields, index, "CurrentConnections");
        }

        /// <summary>
        /// Sets the X range from ChartAxisSafety.GetVisibleStart up to three seconds after the
        /// newest point, and widens it to a 30-second span when the end would not fall after the
        /// start. The chart's first area must already exist.
        /// </summary>
        private static void ConfigureChartAxes(Chart chart, DateTime oldest, DateTime newest)
        {
            if (chart == null || chart.ChartAreas.Count == 0) { return; }
            DateTime visibleStart = ChartAxisSafety.GetVisibleStart(oldest, newest);
            DateTime visibleEnd = newest.AddSeconds(3);
            if (visibleEnd <= visibleStart) { visibleEnd = visibleStart.AddSeconds(30); }

            ChartArea area = chart.ChartAreas[0];
            area.AxisX.Minimum = visibleStart.ToOADate();
            area.AxisX.Maximum = visibleEnd.ToOADate();
            ConfigureVerticalAxis(chart, area.AxisY, AxisType.Primary);
            ConfigureVerticalAxis(chart, area.AxisY2, AxisType.Secondary);
            chart.Invalidate();
        }

        /// <summary>
        /// Fixes the axis at zero and takes its maximum from ChartAxisSafety.GetSafeMaximum over
        /// the first Y value of every series on that axis type. Empty, non-finite and negative
        /// points are left out, so the gap points made by AddChartSample do not count. When no
        /// series uses this axis it is left unchanged; when series exist but have no usable points,
        /// an empty list is passed.
        /// </summary>
        private static void ConfigureVerticalAxis(Chart chart, Axis axis, AxisType axisType)
        {
            List<double> values = new List<double>();
            bool hasSeries = false;
            foreach (Series series in chart.Series)
            {
                if (series.YAxisType != axisType) { continue; }
                hasSeries = true;
                foreach (DataPoint point in series.Points)
                {
                    if (point.IsEmpty || point.YValues == null || point.YValues.Length == 0) { continue; }
                    double value = point.YValues[0];
                    if (double.IsNaN(value) || double.IsInfinity(value) || value < 0d) { continue; }
                    values.Add(value);
                }
            }
            if (!hasSeries) { return; }
            axis.Minimum = 0d;
            axis.Maximum = ChartAxisSafety.GetSafeMaximum(values);
        }

        /// <summary>
        /// Pairs values with series by index; any extra values or extra series are ignored.
        /// </summary>
        private static void AddChartSample(Chart chart, DateTime time, double?[] values)
        {
            for (int series = 0; series < chart.Series.Count && series < values.Length; series++)
            {
                DataPoint point = new DataPoint();
                point.XValue = time.ToOADate();

                // A missing metric is a calculation/privilege/API gap, not a genuine
                // zero-traffic reading. Break the line rather than implying 0 activity.
                if (values[series].HasValue) { point.YValues = new double[] { values[series].Value }; }
                else { point.YValues = new double[] { 0d }; point.IsEmpty = true; }

                chart.Series[series].Points.Add(point);
            }
        }

        /// <summary>
        /// Loads the icon from an embedded resource; a missing resource or any failure leaves the
        /// form's default icon in place.
        /// </summary>
        private void TrySetIcon()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZENRITRO.IISMonitor.icon.ico"))
                {
                    if (stream != null) { Icon = new Icon(stream); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the resource is missing. The image is copied into a new Bitmap because
        /// an image from Image.FromStream depends on its stream, and that stream is disposed here.
        /// </summary>
        private Image LoadEmbeddedImage(string resource)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) { return null; }
                using (Image source = Image.FromStream(stream))
                {
                    return new Bitmap(source);
                }
            }
        }

        /// <summary>
        /// Reads a whole text file that another process may still be writing, renaming or deleting,
        /// as the share flags allow, and detects the encoding from a BOM with UTF-8 as the default.
        /// The 8 MB limit is checked once on the byte length and again on the characters read,
        /// because the file can grow after it is opened.
        /// </summary>
        private static string ReadSharedText(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length > 8L * 1024L * 1024L) { throw new InvalidDataException("The live/status text file exceeded the 8 MB display safety bound."); }
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8, true))
                {
                    System.Text.StringBuilder builder = new System.Text.StringBuilder((int)Math.Min(stream.Length, 64L * 1024L));
                    char[] buffer = new char[4096];
                    int read;
                    while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The check subtracts read from the limit instead of adding it to the
                        // length, so the sum cannot overflow.
                        if (builder.Length > 8 * 1024 * 1024 - read) { throw new InvalidDataException("The live/status text file exceeded the 8 MB display safety bound."); }
                        builder.Append(buffer, 0, read);
                    }
                    return builder.ToString();
                }
            }
        }

        /// <summary>
        /// Returns at most the first maximum lines; a maximum of zero or less gives an empty list.
        /// </summary>
        private static List<string> ReadSharedLines(string path, int maximum)
        {
            List<string> lines = new List<string>();
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8, true))
            {
                string line;
                while (lines.Count < maximum && (line = reader.ReadLine()) != null) { lines.Add(line); }
            }
            return lines;
        }

        /// <summary>
        /// Reads bytes up to the first LF and decodes them as UTF-8. Searching for byte 10 is valid
        /// because that byte never occurs inside a multibyte UTF-8 sequence. An empty file gives
        /// "", and a file without a newline returns all of its content as one line.
        /// </summary>
        private static string ReadFirstLine(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                List<byte> bytes = new List<byte>(512);
                byte[] buffer = new byte[4096];
                while (bytes.Count < 65536)
                {
                    int read = stream.Read(buffer, 0, Math.Min(buffer.Length, 65536 - bytes.Count));
                    if (read <= 0) { break; }
                    int newline = Array.IndexOf(buffer, (byte)10, 0, read);
                    int count = newline >= 0 ? newline : read;
                    for (int i = 0; i < count; i++) { bytes.Add(buffer[i]); }
                    if (newline >= 0) { break; }
                }
                if (bytes.Count >= 65536 && (bytes.Count == 0 || bytes[bytes.Count - 1] != 10)) { throw new InvalidDataException("The CSV header exceeded the 64 KB display safety bound."); }
                string line = System.Text.Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
                // Decoding keeps a UTF-8 BOM as U+FEFF, so it is removed here so that the first
                // header name matches.
                return line.TrimStart('\uFEFF');
            }
        }

        /// <summary>
        /// Walks backward from the end of the file in 4 KB chunks, building each line in reverse,
        /// until count non-empty lines are found, the start of the file is reached, or 64 MB have
        /// been scanned. Lines longer than 1 MB are dropped whole. The list is reversed at the end,
        /// so lines come out oldest first. Example: for "a\nbb\n" the trailing LF yields nothing,
        /// "bb" is found at the next LF, and "a" is added at the file start, giving ["a","bb"].
        /// </summary>
        private static List<string> ReadTailLines(string path, int count)
        {
            List<string> lines = new List<string>();
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long position = stream.Length;
                long scanned = 0L;
                List<byte> current = new List<byte>();
                bool oversized = false;
                byte[] buffer = new byte[4096];
                while (position > 0 && lines.Count < count && scanned < 64L * 1024L * 1024L)
                {
                    // Each chunk is the smallest of the buffer, the bytes left before position,
                    // and the scan budget that remains.
                    int read = (int)Math.Min(buffer.Length, Math.Min(position, 64L * 1024L * 1024L - scanned));
                    position -= read;
                    stream.Position = position;
                    int actual = stream.Read(buffer, 0, read);
                    scanned += actual;

                    // Scanning stops inside the chunk once enough lines are collected. A line cut
                    // across a chunk boundary stays whole because current is kept between chunks.
                    for (int i = actual - 1; i >= 0 && lines.Count < count; i--)
                    {
                        byte value = buffer[i];
                        if (value == 10)
                        {
                            if (current.Count > 0 && !oversized)
                            {
                                current.Reverse();
                                string line = System.Text.Encoding.UTF8.GetString(current.ToArray()).TrimEnd('\r');
                                if (line.Length > 0) { lines.Add(line); }
                            }
                            current.Clear();
                            oversized = false;
                        }
                        else if (current.Count < 1048576)
                        {
                            current.Add(value);
                        }
                        else
                        {
                            // Once a line passes 1 MB, its later bytes are ignored and the whole
                            // line is dropped at the next LF.
                            oversized = true;
                        }
                    }
                }

                // The first line of the file has no LF before it, so it is added only when the
                // scan really reached offset 0; if the 64 MB budget ended the scan, the partial
                // line is dropped.
                if (position == 0 && lines.Count < count)
                {
                    if (current.Count > 0 && !oversized)
                    {
                        current.Reverse();
                        lines.Add(System.Text.Encoding.UTF8.GetString(current.ToArray()).TrimEnd('\r'));
                    }
                }
            }
            lines.Reverse();
            return lines;
        }

        /// <summary>
        /// Returns the last maximumBytes bytes decoded as UTF-8. When that window starts inside the
        /// file, the text up to the first '\n' is dropped, since it may be a partial line or a
        /// broken character; it is kept if that newline is the last character. Example: for
        /// "abc\ndefgh\n" with a limit of 8, the window "c\ndefgh\n" becomes "defgh\n".
        /// </summary>
        private static string ReadSharedTailText(string path, int maximumBytes)
        {
            if (maximumBytes <= 0) { return string.Empty; }
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long start = Math.Max(0L, stream.Length - maximumBytes);
                stream.Seek(start, SeekOrigin.Begin);
                int length = (int)Math.Min(maximumBytes, stream.Length - start);
                byte[] bytes = new byte[length];
                int offset = 0;
                while (offset < length)
                {
                    int read = stream.Read(bytes, offset, length - offset);
                    if (read <= 0) { break; }
                    offset += read;
                }
                string text = System.Text.Encoding.UTF8.GetString(bytes, 0, offset);
                if (start > 0)
                {
                    int firstNewLine = text.IndexOf('\n');
                    if (firstNewLine >= 0 && firstNewLine + 1 < text.Length) { text = text.Substring(firstNewLine + 1); }
                }
                return text;
            }
        }

        /// <summary>
        /// Splits on commas outside quotes. Quote characters switch quoting on and off and are not
        /// kept, while a doubled quote inside quotes adds one literal quote. An empty line gives
        /// one empty field, and a trailing comma adds an empty field. Example: a,"b,""c""" gives
        /// [a] and [b,"c"].
        /// </summary>
        private static List<string> ParseCsvLine(string line)
        {
            List<string> fields = new List<string>();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == ',' && !inQuotes)
                {
                    fields.Add(sb.ToString());
                    sb.Length = 0;
                }
                else
                {
                    sb.Append(c);
                }
            }
            fields.Add(sb.ToString());
            return fields;
        }

        /// <summary>
        /// A null map, a missing key or a null value gives fallback; any other value is converted
        /// with the invariant culture.
        /// </summary>
        private static string GetString(Dictionary<string, object> map, string key, string fallback)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value) || value == null) { return fallback; }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing value gives 0, and so does one that does not parse with the invariant culture.
        /// </summary>
        private static double GetDouble(Dictionary<string, object> map, string key)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value) || value == null) { return 0d; }
            double parsed;
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? parsed : 0d;
        }

        /// <summary>
        /// bool.TryParse accepts only "true" or "false" in any letter case, so "1" or "yes" gives
        /// fallback; a boxed bool converts to "True" or "False" and parses.
        /// </summary>
        private static bool GetBoolean(Dictionary<string, object> map, string key, bool fallback)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value) || value == null) { return fallback; }
            bool parsed;
            return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Blank text becomes "Not available"; the marker checks ignore case and compare against
        /// the trimmed value.
        /// </summary>
        private static string FriendlyLoggedValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) { return "Not available"; }
            string normalized = value.Trim();
            if (normalized.StartsWith("NOT_LOGGED", StringComparison.OrdinalIgnoreCase)) { return "Not logged by IIS"; }
            if (normalized.Equals("UNKNOWN SITE", StringComparison.OrdinalIgnoreCase)) { return "Unknown site"; }
            if (normalized.StartsWith("__OTHER", StringComparison.OrdinalIgnoreCase)) { return "Other"; }
            return normalized;
        }

        /// <summary>
        /// Known codes get fixed labels. Any other non-blank code keeps its casing and only has
        /// underscores turned into spaces, so "SOME_THING" becomes "SOME THING".
        /// </summary>
        private static string FriendlyClassification(string value)
        {
            switch ((value ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "WEBDAV": return "WebDAV";
                case "AUTOMATED_PROBE_HEURISTIC": return "Automated probe (heuristic)";
                case "BOT_OR_AUTOMATION_HEURISTIC": return "Bot / automation (heuristic)";
                case "STANDARD_OR_UNCLASSIFIED": return "Standard / unclassified";
                default: return string.IsNullOrWhiteSpace(value) ? "Unclassified" : value.Replace('_', ' ');
            }
        }

        /// <summary>
        /// Drops the query string first. A trailing slash means a folder or endpoint, and an
        /// unknown extension is shown upper-cased, so "/x/disk.iso" becomes "ISO file". If
        /// Path.GetExtension throws, the path is treated as having no extension.
        /// </summary>
        private static string DescribeContentType(string uri)
        {
            string path = (uri ?? string.Empty).Split('?')[0].Trim();
            if (path.EndsWith("/", StringComparison.Ordinal)) { return "Folder / endpoint"; }
            string extension;
            try { extension = Path.GetExtension(path).ToLowerInvariant(); }
            catch { extension = string.Empty; }
            switch (extension)
            {
                case ".mp4": case ".mov": case ".webm": case ".mkv": return "Video";
                case ".zip": case ".7z": case ".rar": case ".gz": return "Archive";
                case ".exe": case ".msi": case ".msix": return "Installer";
                case ".jpg": case ".jpeg": case ".png": case ".gif": case ".webp": case ".svg": return "Image";
                case ".pdf": case ".doc": case ".docx": case ".txt": case ".csv": return "Document / data";
                case ".css": case ".js": case ".json": case ".xml": return "Web asset / data";
                case ".html": case ".htm": case ".aspx": case ".php": return "Web page";
                default: return string.IsNullOrWhiteSpace(extension) ? "Endpoint" : extension.TrimStart('.').ToUpperInvariant() + " file";
            }
        }

        /// <summary>
        /// Returns a boxed local DateTime, or null when the text does not parse.
        /// </summary>
        private static object ParseTimestampValue(string value)
        {
            DateTime parsed;
            if (!DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out parsed)) { return null; }
            return parsed.ToLocalTime();
        }

        /// <summary>
        /// Both branches are long, so the result is always a boxed long and a value of zero or less
        /// becomes 0L.
        /// </summary>
        private static object OptionalPositiveLong(long value)
        {
            return value > 0 ? value : 0L;
        }

        /// <summary>
        /// Integer division truncates: 1000 bytes over 3 requests gives 333. Negative bytes count
        /// as 0.
        /// </summary>
        private static long AverageBytesValue(long bytes, long requests)
        {
            return requests > 0 ? Math.Max(0L, bytes) / requests : 0L;
        }

        /// <summary>
        /// Blank or invalid text gives 0; NumberStyles.Integer allows surrounding whitespace and a
        /// sign.
        /// </summary>
        private static int ParseIntegerValue(string value)
        {
            int parsed;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }

        private static bool IsHttpError(string status)
        {
            int code = ParseIntegerValue(status);
            return code >= 400 && code <= 599;
        }

        private static string DescribeHttpStatus(string status)
        {
            switch ((status ?? string.Empty).Trim())
            {
                case "200": return "OK";
                case "201": return "Created";
                case "204": return "No content";
                case "206": return "Partial content";
                case "207": return "WebDAV multi-status";
                case "301": return "Moved permanently";
                case "302": return "Found / redirect";
                case "304": return "Not modified";
                case "400": return "Bad request";
                case "401": return "Authentication required";
                case "403": return "Forbidden";
                case "404": return "Not found";
                case "405": return "Method not allowed";
                case "408": return "Request timeout";
                case "429": return "Too many requests";
                case "500": return "Internal server error";
                case "502": return "Bad gateway";
                case "503": return "Service unavailable";
                case "504": return "Gateway timeout";
                default: return "Other / not logged";
            }
        }

        /// <summary>
        /// The order of the checks matters. 2xx and 3xx count as "Yes", the listed 4xx codes come
        /// next, and any code of 500 or more counts as server-side. Every other value, including
        /// unparsable text (0), 1xx and unlisted 4xx codes, gets "Review".
        /// </summary>
        private static string DescribeHttpStatusSafety(string status)
        {
            int code = ParseIntegerValue(status);
            if (code >= 200 && code < 400) { return "Yes"; }
            if (code == 400 || code == 401 || code == 403 || code == 404 || code == 405 || code == 408 || code == 429) { return "Often — review bursts"; }
            if (code >= 500) { return "No — server-side"; }
            return "Review";
        }

        /// <summary>
        /// 401, 403, 404, 405 and 429 are tested before the general 400 branch, and 500 or more
        /// before it as well, so specific advice wins; unparsable text (0) falls through to the
        /// last line.
        /// </summary>
        private static string DescribeHttpStatusAction(string status)
        {
            int code = ParseIntegerValue(status);
            if (code >= 200 && code < 300) { return "No action normally required."; }
            if (code >= 300 && code < 400) { return "No action if the redirect or cache behavior is expected."; }
            if (code == 401 || code == 403) { return "Confirm authentication/permissions only if a real customer was blocked."; }
            if (code == 404) { return "Review repeated real URLs; isolated random paths are commonly bot probes."; }
            if (code == 405) { return "Confirm the endpoint accepts the method only if the request is legitimate."; }
            if (code == 429) { return "Review rate limits and repeated clients."; }
            if (code >= 500) { return "Open Errors Only; inspect IIS Site Name, URL, substatus, Win32 status, client, and time. Escalate if repeated."; }
            if (code >= 400) { return "Review the exact request in Errors Only; isolated client errors do not mean the site is down."; }
            return "Review if unexpected.";
        }

        /// <summary>
        /// "404" gives "404 Not found"; a code not in the table gets "Other / not logged" after the
        /// number.
        /// </summary>
        private static string FormatHttpStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) { return "Not logged"; }
            return status.Trim() + " " + DescribeHttpStatus(status);
        }

        /// <summary>
        /// Uses floating-point division, unlike AverageBytesValue: 3000 bytes over 2 requests
        /// formats 1500 B as about "1.46 KB".
        /// </summary>
        private static string FormatAverageBytes(long bytes, long requests)
        {
            if (requests <= 0) { return "N/A"; }
            return FormatBytes(Math.Max(0L, bytes) / (double)requests);
        }

        /// <summary>
        /// N0 rounds to whole milliseconds, so 12.6 shows as "13 ms".
        /// </summary>
        private static string FormatOptionalDuration(double? value)
        {
            if (!value.HasValue) { return "N/A"; }
            return value.Value.ToString("N0", CultureInfo.CurrentCulture) + " ms";
        }

        private static string FormatNumber(double value, string format)
        {
            return value.ToString(format, CultureInfo.CurrentCulture);
        }

        private static string FormatOptionalNumber(double? value, string format)
        {
            if (!value.HasValue) { return "N/A"; }
            return value.Value.ToString(format, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or TB is reached; bytes show no decimals
        /// and larger units show two. Example: 1536 gives 1.5 in KB, shown as "1.50 KB" with the
        /// current culture's separator.
        /// </summary>
        private static string FormatBytes(double value)
        {
            if (value <= 0) { return "0 B"; }
            string[] units = new string[] { "B", "KB", "MB", "GB", "TB" };
            int unit = 0;
            while (value >= 1024d && unit < units.Length - 1) { value /= 1024d; unit++; }
            return value.ToString(unit == 0 ? "N0" : "N2", CultureInfo.CurrentCulture) + " " + units[unit];
        }

        /// <summary>
        /// Negative input is clamped to zero. Under a day the result looks like "01:02:03"; 93784
        /// seconds gives "1d 02:03:04".
        /// </summary>
        private static string FormatDuration(double seconds)
        {
            if (seconds < 0) { seconds = 0; }
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            if (span.Days > 0) { return string.Format(CultureInfo.CurrentCulture, "{0}d {1:00}:{2:00}:{3:00}", span.Days, span.Hours, span.Minutes, span.Seconds); }
            return span.ToString(@"hh\:mm\:ss");
        }

        /// <summary>
        /// Text that does not parse is returned unchanged; otherwise it becomes a local short date
        /// and time ("g").
        /// </summary>
        private static string FormatTimestamp(string value)
        {
            DateTime parsed;
            if (!DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out parsed)) { return value; }
            return parsed.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            RefreshDashboard();
        }

        private void LiveCounterTimer_Tick(object sender, EventArgs e)
        {
            RefreshFastLiveCounters();
        }

        /// <summary>
        /// Draws the dashboard once, then queues engine start-up with BeginInvoke so that it runs
        /// after this handler returns; both timers start before that queued call runs.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            RefreshDashboard();
            BeginInvoke(new MethodInvoker(delegate() { InitializeEngine(); }));
            refreshTimer.Start();
            liveCounterTimer.Start();
        }

        private void LicenseTimer_Tick(object sender, EventArgs e)
        {
            CheckSessionLicense();
        }

        /// <summary>
        /// Starts the periodic license timer, then checks once at once so the first check does not
        /// wait for a tick.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            licenseTimer.Start();
            CheckSessionLicense();
        }

        /// <summary>
        /// Hides any progress display, then stops and disposes the license timer.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            HideOperationProgress();
            licenseTimer.Stop();
            licenseTimer.Dispose();
        }
    }
}
