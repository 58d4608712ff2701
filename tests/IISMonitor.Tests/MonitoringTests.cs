/*
 * Drives the engine through a full monitoring run in each test and checks what it writes by
 * polling its JSON, CSV and text outputs. The log tests write W3C lines into IIS-style log
 * folders, and the network test pushes loopback TCP traffic. The shared helpers tolerate
 * half-written files: ReadJson turns read or parse failures into null, and WaitFor keeps polling
 * until a condition holds or time runs out. Each test starts the engine, waits for RUNNING or
 * COMPLETED, acts, and ends with StopAndRemove, so engine state does not carry into the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace CynoVan.IISMonitor.Tests
{
    /// <summary>
    /// Runs the real engine scripts through EngineManager against W3C lines written into the
    /// stand-in sites' log folders, as IIS would write them.
    /// </summary>
    public class MonitoringTests
    {
        /// <summary>
        /// The header names fourteen fields, and Line emits tokens in exactly this order, so the
        /// engine maps each value by position.
        /// </summary>
        private const string Fields = "#Fields: date time s-sitename cs-method cs-uri-stem cs-uri-query c-ip cs(User-Agent) sc-status sc-substatus sc-win32-status sc-bytes cs-bytes time-taken";

        /// <summary>
        /// CreateDirectory does nothing if the folder exists, so repeated calls for the same site
        /// are harmless.
        /// </summary>
        private static string LogFolder(int siteId)
        {
            string folder = Path.Combine(EngineHost.SystemDrive, "inetpub", "logs", "LogFiles", "W3SVC" + siteId);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Tokens run date, time, site, method, uri, query "-", client, agent, status, substatus,
        /// win32 status, sc-bytes (the bytes argument), cs-bytes 200 and time-taken 12. The date
        /// and time alone are 19 characters, and through " W3SVC1 GET" the prefix is 30.
        /// </summary>
        private static string Line(string uri, int status, long bytes)
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " W3SVC1 GET " + uri + " - 203.0.113.9 Mozilla/5.0 " + status + " 0 0 " + bytes + " 200 12";
        }

        private static void Append(string path, string text)
        {
            // A UTF-8 encoding without a byte-order mark, so appended text adds no preamble bytes
            // in the middle of the log.
            File.AppendAllText(path, text, new UTF8Encoding(false));
        }

        private static Dictionary<string, object> ReadJson(string path)
        {
            // A missing file or folder raises IOException, and partial JSON from a file caught
            // mid-write raises ArgumentException. Both give null, so callers retry instead of
            // failing.
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }
            catch (IOException) { return null; }
            catch (ArgumentException) { return null; }
        }

        private static long Number(Dictionary<string, object> values, string key)
        {
            object value;
            // Gives -1 when the map, key or value is absent, so a wait for 0 or 1 cannot match a
            // field the engine has not written yet.
            return values != null && values.TryGetValue(key, out value) && value != null ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : -1;
        }

        /// <summary>
        /// Polls every 500 ms until the condition holds or the time is up. An exception thrown by
        /// the condition, such as a missing key, is not caught and ends the wait at once.
        /// </summary>
        private static Dictionary<string, object> WaitFor(string path, Func<Dictionary<string, object>, bool> condition, int seconds = 40)
        {
            Stopwatch clock = Stopwatch.StartNew();
            Dictionary<string, object> values = null;
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                values = ReadJson(path);
                if (values != null && condition(values)) return values;
                Thread.Sleep(500);
            }
            // The timeout message carries the last parsed content, or null, to show how far the
            // engine got.
            throw new TimeoutException("Waited " + seconds + " s for " + path + "; last read: " + new JavaScriptSerializer().Serialize(values));
        }

        [Fact]
        public void RunningSessionCountsNewLinesAndFinalizesOnStop()
        {
            string desktop;
            EngineManager engine = EngineHost.Create(out desktop);
            string current = Path.Combine(desktop, "AI Creations Now IIS Monitor Results", "Current");
            // Lines already in the log before the start belong to no session.
            string log = Path.Combine(LogFolder(1), "u_ex" + DateTime.UtcNow.ToString("yyMMdd", CultureInfo.InvariantCulture) + ".log");
            // This line is in the file before Start, so its 999 bytes must never appear in the
            // totals.
            File.WriteAllText(log, "#Software: Microsoft Internet Information Services 10.0\r\n" + Fields + "\r\n" + Line("/old.html", 200, 999) + "\r\n");
            engine.EnsureInstalled();
            engine.Start(1, new[] { "Default Web Site" });
            string metricsPath = Path.Combine(current, "LIVE_METRICS.json");
            Dictionary<string, object> metrics = WaitFor(metricsPath, m => Convert.ToString(m["State"]) == "RUNNING");
            string session = Convert.ToString(metrics["SessionDirectory"]);
            // The session named in the metrics must be the one the manager reports as active.
            Assert.Equal(Path.GetFullPath(session), Path.GetFullPath(engine.GetActiveSessionPath()));

            // A line IIS has not finished writing is held back until its end arrives.
            Append(log, Line("/index.html", 200, 1000) + "\r\n" + Line("/missing", 404, 100).Substring(0, 30));
            // The cut keeps the first 30 characters of the 404 line, ending right after "GET" with
            // no line break, so only the /index.html line is complete.
            metrics = WaitFor(metricsPath, m => Number(m, "CompletedRequests") == 1);
            // Waiting 3.5 s and re-checking shows the unfinished line stays uncounted over time,
            // not just on one poll.
            Thread.Sleep(3500);
            Assert.Equal(1, Number(ReadJson(metricsPath), "CompletedRequests"));
            Append(log, Line("/missing", 404, 100).Substring(30) + "\r\n");
            WaitFor(metricsPath, m => Number(m, "CompletedRequests") == 2 && Number(m, "Http4xx") == 1);
            // A log file created later, as at IIS's daily rollover, is followed from its start.
            string next = Path.Combine(LogFolder(1), "u_ex991231.log");
            // This name follows the u_ex pattern but is not today's, so it tests pickup of a file
            // created after the run began.
            File.WriteAllText(next, Fields + "\r\n" + Line("/index.html", 500, 3000) + "\r\n");
            metrics = WaitFor(metricsPath, m => Number(m, "CompletedRequests") == 3);
            // 4100 = 1000 (/index.html, 200) + 100 (/missing, 404) + 3000 (/index.html, 500). The
            // 999 bytes of the earlier line are excluded.
            Assert.Equal(4100, Number(metrics, "CompletedBytesSent"));
            Assert.Equal(1, Number(metrics, "Http5xx"));
            Assert.True(File.Exists(Convert.ToString(metrics["PerformanceCsv"])));

            // StopAndRemove returns a text report, and any WARNING in it fails the test. The
            // engine root must be gone afterwards.
            string stop = engine.StopAndRemove();
            Assert.DoesNotContain("WARNING", stop, StringComparison.OrdinalIgnoreCase);
            Assert.False(Directory.Exists(ProductPaths.EngineRoot));
            Dictionary<string, object> final = ReadJson(Path.Combine(session, "LIVE_METRICS.json"));
            Assert.Equal("STOPPED GRACEFULLY BY REQUEST", final["State"]);
            Assert.Equal(3, Number(final, "CompletedRequests"));
            Dictionary<string, object> tables = ReadJson(Path.Combine(session, "LIVE_TABLES.json"));
            // Equal revisions show the tables file was written from the same state as the final
            // metrics.
            Assert.Equal(Number(final, "LiveTablesRevision"), Number(tables, "LiveTablesRevision"));
            var indexRow = ((System.Collections.ArrayList)tables["LiveFiles"]).Cast<Dictionary<string, object>>().Single(row => Convert.ToString(row["UriStem"]) == "/index.html");
            // Two of the three counted lines request /index.html, with status 200 and status 500.
            Assert.Equal(2, Number(indexRow, "Requests"));
            string[] detail = File.ReadAllLines(Path.Combine(session, "COMPLETED_REQUESTS.csv"));
            // The file has four lines for three completed requests, and its first line must split
            // into 32 comma-separated fields.
            Assert.Equal(4, detail.Length);
            Assert.Equal(32, detail[0].Split(',').Length);
            Assert.True(File.Exists(Path.Combine(session, "SUMMARY.txt")));
            File.Delete(next);
        }

        private static Dictionary<string, object> NetworkRow(Dictionary<string, object> network, string category)
        {
            // Single throws if the category is missing or repeated, so each call also checks that
            // the category is unique.
            return ((System.Collections.ArrayList)network["Rows"]).Cast<Dictionary<string, object>>().Single(row => Convert.ToString(row["Category"]) == category);
        }

        [Fact]
        public void LoopbackTrafficIsCountedAsLocalAndTheCaptureEndsWithTheRun()
        {
            string desktop;
            EngineManager engine = EngineHost.Create(out desktop);
            string metricsPath = Path.Combine(desktop, "AI Creations Now IIS Monitor Results", "Current", "LIVE_METRICS.json");
            engine.EnsureInstalled();
            engine.Start(1, new[] { "Default Web Site" });
            WaitFor(metricsPath, m => Convert.ToString(m["State"]) == "RUNNING");
            const int payload = 300000;
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint
            // for the client.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (TcpClient server = listener.AcceptTcpClient())
                {
                    client.GetStream().Write(new byte[payload], 0, payload);
                    byte[] buffer = new byte[65536];
                    // Reads until the whole payload has arrived, so both directions have moved at
                    // least 300000 bytes before the metrics are polled.
                    for (int received = 0; received < payload; ) received += server.GetStream().Read(buffer, 0, buffer.Length);
                }
            }
            listener.Stop();
            Dictionary<string, object> metrics = WaitFor(metricsPath, m => Number(NetworkRow((Dictionary<string, object>)m["NetworkAttribution"], "LOCAL_MULTICAST"), "BytesReceived") >= payload);
            Dictionary<string, object> network = (Dictionary<string, object>)metrics["NetworkAttribution"];
            Assert.Equal(true, network["Available"]);
            Assert.Equal("CAPTURING", network["Status"]);
            Assert.True(Number(NetworkRow(network, "LOCAL_MULTICAST"), "BytesSent") >= payload);
            // The row count is fixed at five categories, whatever traffic was seen.
            Assert.Equal(5, ((System.Collections.ArrayList)network["Rows"]).Count);

            string session = Convert.ToString(metrics["SessionDirectory"]);
            Assert.DoesNotContain("WARNING", engine.StopAndRemove(), StringComparison.OrdinalIgnoreCase);
            // After the stop, the capture file must say FINAL, still hold the loopback bytes, and
            // no tcpdump process may remain.
            Dictionary<string, object> final = ReadJson(Path.Combine(session, "NETWORK_TRAFFIC.json"));
            Assert.Equal("FINAL", final["Status"]);
            Assert.True(Number(NetworkRow(final, "LOCAL_MULTICAST"), "BytesReceived") >= payload);
            Assert.Empty(Process.GetProcessesByName("tcpdump"));
        }

        [Fact]
        public void ElapsedRunCompletesAndIsPackagedThenDeleted()
        {
            string desktop;
            EngineManager engine = EngineHost.Create(out desktop);
            string results = Path.Combine(desktop, "AI Creations Now IIS Monitor Results");
            engine.EnsureInstalled();
            // No duration offered by the picker is this short; the run ends after its first cycle.
            engine.Start(0, new[] { "Default Web Site", "privateWebDav" });
            // The session path is read right after Start, so Start must have written
            // LATEST_SESSION.txt before returning.
            string session = File.ReadAllText(Path.Combine(results, "Current", "LATEST_SESSION.txt")).Trim();
            Dictionary<string, object> final = WaitFor(Path.Combine(session, "LIVE_METRICS.json"), m => Convert.ToString(m["State"]) == "COMPLETED");
            Assert.Equal(0, Number(final, "CompletedRequests"));
            // RUN_RESULT.json follows the final metrics within the same cycle.
            WaitFor(Path.Combine(session, "RUN_RESULT.json"), r => Convert.ToString(r["State"]) == "COMPLETED", 10);
            // The task leaves Running by itself, so the session can be packaged.
            Stopwatch clock = Stopwatch.StartNew();
            string package = null;
            while (package == null)
            {
                // PackageLatest throws InvalidOperationException while the task is still running.
                // The loop retries once a second and rethrows after 20 seconds.
                try { package = engine.PackageLatest(); }
                catch (InvalidOperationException) { if (clock.Elapsed.TotalSeconds > 20) throw; Thread.Sleep(1000); }
            }
            // Single fails unless exactly one zip exists, and its name must begin with the session
            // folder name and an underscore.
            string zip = Directory.GetFiles(Path.Combine(results, "Packages"), "*.zip").Single();
            Assert.StartsWith(Path.GetFileName(session) + "_", Path.GetFileName(zip));

            engine.DeleteMonitorStorageItems(new[] { session, zip });
            Assert.False(Directory.Exists(session));
            Assert.False(File.Exists(zip));
            // Deleting the Current folder must be refused with InvalidOperationException, while
            // the session and package above were accepted.
            Assert.Throws<InvalidOperationException>(() => engine.DeleteMonitorStorageItems(new[] { Path.Combine(results, "Current") }));
            engine.StopAndRemove();
        }
    }
}
