/*
 * Parses W3C extended log text in batches and turns each data row into per-batch counters,
 * per-site, per-URL and per-client aggregates, a window of the last 250 requests, and optional
 * quoted CSV detail rows. RegisterSite fills a process-wide registry of sites and their
 * virtual-to-physical mappings, guarded by one lock. ProcessBatch uses that registry to attribute
 * rows to sites, and ResolvePhysical uses it, with a shared cache, to map URL stems to files on
 * disk. ProcessBatch splits the text into lines and tracks the active #Fields header. It hands
 * each matching row to ProcessRecord, which normalizes values, notes header fields that are
 * absent, updates the aggregates and decides whether a detail row is written, sampled out or
 * dropped. Sites must be registered before a batch for site matching and physical lookup to apply,
 * and Reset clears both the registry and the cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CynoVan.IISMonitor
{
    /// <summary>
    /// Only the site registry and the physical-path cache are static; every aggregate dictionary is
    /// created inside ProcessBatch. Concurrent batches therefore share just those two structures,
    /// and every access to them goes through Sync.
    /// </summary>
    public static class HighThroughputW3C
    {
        /// <summary>
        /// After this, FindSite returns null until sites are registered again, and every URL stem
        /// is probed afresh because no cached resolution survives. Result objects returned by
        /// earlier batches keep their own data.
        /// </summary>
        public static void Reset()
        {
            lock (Sync)
            {
                Sites.Clear();
                PhysicalCache.Clear();
            }
        }

        /// <summary>
        /// The two arrays are parallel: entry i of virtualPaths maps to physicalPaths[i]. A null
        /// array counts as empty. A length mismatch throws before the registry is touched, so a
        /// failed call leaves earlier registrations intact.
        /// </summary>
        public static void RegisterSite(string siteName, string siteId, string[] virtualPaths, string[] physicalPaths)
        {
            if (string.IsNullOrWhiteSpace(siteName))
            {
                throw new ArgumentException("Site Name is required.", "siteName");
            }

            if (virtualPaths == null)
            {
                virtualPaths = new string[0];
            }

            if (physicalPaths == null)
            {
                physicalPaths = new string[0];
            }

            if (virtualPaths.Length != physicalPaths.Length)
            {
                throw new ArgumentException("Virtual and physical mapping arrays must have equal lengths.");
            }

            SiteContext context = new SiteContext();
            context.SiteName = siteName;
            // An empty SiteId makes this method skip the id-based registry keys. It also makes
            // ProcessRecord skip the id comparisons against the default site.
            context.SiteId = siteId ?? string.Empty;
            context.Mappings = new List<SiteMapping>();

            for (int i = 0; i < virtualPaths.Length; i++)
            {
                string physical = physicalPaths[i] ?? string.Empty;
                // A mapping with no physical path is dropped rather than rejected, so the stored
                // list can be shorter than the input arrays.
                if (string.IsNullOrWhiteSpace(physical))
                {
                    continue;
                }

                SiteMapping mapping = new SiteMapping();
                // A blank virtual path becomes the root "/". Backslashes become slashes and a
                // leading slash is added, so " app\sub/ " ends up as "/app/sub" after the
                // trailing-slash trim below.
                string virtualPath = string.IsNullOrWhiteSpace(virtualPaths[i]) ? "/" : virtualPaths[i].Trim().Replace('\\', '/');
                if (!virtualPath.StartsWith("/", StringComparison.Ordinal))
                {
                    virtualPath = "/" + virtualPath;
                }
                // The root stays "/" while every other path loses its trailing slash.
                // ResolvePhysical cuts the matched prefix off the stem by virtualPath.Length,
                // which counts on there being no trailing slash.
                if (virtualPath.Length > 1)
                {
                    virtualPath = virtualPath.TrimEnd('/');
                }
                mapping.VirtualPath = virtualPath;
                // Environment variables such as %SystemDrive% are expanded once here, at
                // registration, not on each lookup.
                mapping.PhysicalPath = Environment.ExpandEnvironmentVariables(physical);
                context.Mappings.Add(mapping);
            }

            // Longest virtual path wins.
            context.Mappings.Sort(delegate (SiteMapping left, SiteMapping right)
            {
                // The comparison sorts by descending length, so "/app/sub" is tried before "/app"
                // and "/" comes last. ResolvePhysical stops at the first prefix that matches.
                // List.Sort is not stable, so mappings of equal length keep no defined order.
                return (right.VirtualPath ?? string.Empty).Length.CompareTo((left.VirtualPath ?? string.Empty).Length);
            });

            // The same context is stored under its name, its id and "W3SVC" plus its id, all
            // case-insensitive. That lets the s-sitename log value match in any of those forms. A
            // later registration overwrites any key it shares, even one that is another site's
            // name.
            lock (Sync)
            {
                Sites[siteName] = context;
                if (!string.IsNullOrWhiteSpace(context.SiteId))
                {
                    Sites[context.SiteId] = context;
                    Sites["W3SVC" + context.SiteId] = context;
                }
            }
        }

        /// <summary>
        /// Processes one chunk of log text and returns a fresh result. Nothing from earlier batches
        /// carries over except the static registry and cache. The detail parameters control CSV
        /// output. The three maxUnique limits cap the distinct keys per aggregate dictionary, with
        /// a floor of 1 each.
        /// </summary>
        public static FastW3CBatchResult ProcessBatch(
            string text,
            string[] initialFields,
            string defaultSiteName,
            string defaultSiteId,
            string logPath,
            DateTime monitoringStartUtc,
            TextWriter detailWriter,
            long detailBytesRemaining,
            bool detailSuspended,
            int detailSampleEvery,
            int maxOutputFieldChars,
            int maxUniqueSiteEntries,
            int maxUniqueFileEntries,
            int maxUniqueClientEntries)
        {
            FastW3CBatchResult result = new FastW3CBatchResult();
            // The header starts from initialFields, so a batch can begin in the middle of a file
            // whose #Fields line arrived in an earlier chunk. The final header is handed back in
            // result.Fields.
            string[] fields = initialFields ?? new string[0];
            Dictionary<string, int> indexes = BuildIndexes(fields);

            // The keys are case-insensitive, so rows for "/Index.htm" and "/index.htm" on the same
            // site fold into one file entry.
            Dictionary<string, FastW3CSiteDelta> sites = new Dictionary<string, FastW3CSiteDelta>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, FastW3CFileDelta> files = new Dictionary<string, FastW3CFileDelta>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, FastW3CClientDelta> clients = new Dictionary<string, FastW3CClientDelta>(StringComparer.OrdinalIgnoreCase);
            Queue<FastW3CRecentRequest> recent = new Queue<FastW3CRecentRequest>(250);

            // Detail output starts off if the caller suspended it, passed no writer, or has no
            // byte budget left. Once off, it stays off for the whole batch, and every accepted row
            // counts as dropped.
            bool detailEnabled = !detailSuspended && detailWriter != null && detailBytesRemaining > 0L;
            detailSampleEvery = Math.Max(1, detailSampleEvery);
            result.DetailSampleEvery = detailSampleEvery;
            // An exhausted budget is flagged as a limit hit before any row is read. A suspended
            // writer is not flagged this way.
            if (!detailSuspended && detailWriter != null && detailBytesRemaining <= 0L)
            {
                result.CsvLimitHit = true;
            }
            long remaining = Math.Max(0L, detailBytesRemaining);
            // Physical probing is only budgeted when every row is kept (sample 1). The budget is
            // min(128, maxUniqueFileEntries), at least 1, so 10000 gives 128, 50 gives 50 and 0
            // gives 1. With sampling on, the budget is 0 and only cached resolutions are returned.
            int physicalProbeBudget = detailSampleEvery > 1
                ? 0
                : Math.Max(1, Math.Min(128, Math.Max(1, maxUniqueFileEntries)));
            // A Local or Unspecified start time is converted with ToUniversalTime, which treats
            // Unspecified as local time.
            DateTime baselineUtc = monitoringStartUtc.Kind == DateTimeKind.Utc
                ? monitoringStartUtc
                : monitoringStartUtc.ToUniversalTime();

            // The default site is looked up once per batch. A site registered while the batch runs
            // is not seen as the default, and null is used when nothing matches.
            SiteContext defaultSite = FindSite(defaultSiteName, defaultSiteId);

            if (!string.IsNullOrEmpty(text))
            {
                int position = 0;
                while (position < text.Length)
                {
                    // The last line may have no newline, in which case the end of the text is
                    // used. A trailing carriage return is stripped so CRLF and LF input split
                    // alike.
                    int newline = text.IndexOf('\n', position);
                    if (newline < 0)
                    {
                        newline = text.Length;
                    }

                    int lineLength = newline - position;
                    if (lineLength > 0 && text[position + lineLength - 1] == '\r')
                    {
                        lineLength--;
                    }

                    // Byte-order marks are stripped from the start of any line, not just the
                    // first, so concatenated files with their own BOMs still parse.
                    string line = lineLength > 0 ? text.Substring(position, lineLength).TrimStart('\uFEFF') : string.Empty;
                    // Moving to text.Length after the last line ends the loop instead of reading
                    // past the end.
                    position = newline < text.Length ? newline + 1 : text.Length;

                    if (line.Length == 0)
                    {
                        continue;
                    }

                    // A #Fields directive in the middle of a batch replaces the header for all
                    // rows after it. Substring(8) drops the eight characters of "#Fields:" and the
                    // names are split on whitespace.
                    if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
                    {
                        fields = SplitWhitespace(line.Substring(8).Trim());
                        indexes = BuildIndexes(fields);
                        continue;
                    }

                    // Any other directive (#Software, #Date and so on) is ignored.
                    if (line[0] == '#')
                    {
                        continue;
                    }

                    // Every non-directive line is counted here first. So DataLinesSeen equals
                    // LinesWithoutFields plus FieldMismatchLines plus RecordsBeforeStart plus
                    // Accepted.
                    result.DataLinesSeen++;
                    if (fields.Length == 0)
                    {
                        result.LinesWithoutFields++;
                        continue;
                    }

                    string[] values = SplitWhitespace(line);
                    // Values are matched to names by position, so the counts must be equal. A
                    // value containing whitespace splits into extra tokens and lands here.
                    if (values.Length != fields.Length)
                    {
                        result.FieldMismatchLines++;
                        continue;
                    }

                    // The detail switch, byte budget and probe budget go by ref because a row can
                    // change them for all rows after it: a failed write or full budget turns
                    // detail off, and each probe uses up budget.
                    ProcessRecord(
                        values,
                        indexes,
                        defaultSite,
                        defaultSiteName,
                        logPath,
                        baselineUtc,
                        detailWriter,
                        ref detailEnabled,
                        ref remaining,
                        ref physicalProbeBudget,
                        detailSampleEvery,
                        maxOutputFieldChars,
                        maxUniqueSiteEntries,
                        maxUniqueFileEntries,
                        maxUniqueClientEntries,
                        sites,
                        files,
                        clients,
                        recent,
                        result);
                }
            }

            // This is the header in force at the end of the batch, whether it came from
            // initialFields or a #Fields line in the text.
            result.Fields = fields;
            result.Sites.AddRange(sites.Values);
            result.Files.AddRange(files.Values);
            result.Clients.AddRange(clients.Values);
            // ToArray yields the queue from oldest to newest, so the window ends with the latest
            // accepted row.
            result.RecentRequests.AddRange(recent.ToArray());
            return result;
        }

        /// <summary>
        /// Turns one split row into normalized values, updates the batch counters and aggregates,
        /// pushes the row into the recent window, then either writes, samples out or drops its
        /// detail line. Each accepted row ends in exactly one of those three.
        /// </summary>
        private static void ProcessRecord(
            string[] values,
            Dictionary<string, int> indexes,
            SiteContext defaultSite,
            string defaultSiteName,
            string logPath,
            DateTime monitoringStartUtc,
            TextWriter detailWriter,
            ref bool detailEnabled,
            ref long detailBytesRemaining,
            ref int physicalProbeBudget,
            int detailSampleEvery,
            int maxOutputFieldChars,
            int maxUniqueSiteEntries,
            int maxUniqueFileEntries,
            int maxUniqueClientEntries,
            Dictionary<string, FastW3CSiteDelta> sites,
            Dictionary<string, FastW3CFileDelta> files,
            Dictionary<string, FastW3CClientDelta> clients,
            Queue<FastW3CRecentRequest> recent,
            FastW3CBatchResult result)
        {
            // Holds names of fields the header does not declare. A field declared but logged as
            // "-" for this row is not added, so the list describes the log configuration rather
            // than individual requests.
            List<string> missing = new List<string>();

            string dateValue = GetValue(values, indexes, "date");
            string timeValue = GetValue(values, indexes, "time");
            string timestampConfidence = "LOGGED_UTC";
            DateTime eventUtc;
            // Without both date and time, the scan time stands in and the row is marked inferred.
            // Such rows are never filtered by the start-time check below.
            if (string.IsNullOrWhiteSpace(dateValue) || string.IsNullOrWhiteSpace(timeValue))
            {
                eventUtc = DateTime.UtcNow;
                timestampConfidence = "INFERRED_LOG_SCAN_TIME";
            }
            else if (!DateTime.TryParseExact(
                dateValue + " " + timeValue,
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out eventUtc))
            {
                eventUtc = DateTime.UtcNow;
                timestampConfidence = "INFERRED_LOG_SCAN_TIME_AFTER_PARSE_ERROR";
                result.TimestampParseErrors++;
            }

            // Skip rows logged before monitoring started.
            if (timestampConfidence == "LOGGED_UTC" && eventUtc < monitoringStartUtc.AddSeconds(-5.0))
            {
                result.RecordsBeforeStart++;
                return;
            }

            SiteContext siteContext = defaultSite;
            string siteLabel = GetValue(values, indexes, "s-sitename");
            if (!string.IsNullOrWhiteSpace(siteLabel) && siteLabel != "-")
            {
                // The label matches the default site by its name, its id or "W3SVC" plus its id.
                // For a default site with id 77, a logged "W3SVC77" stays on the default site
                // without a registry lookup.
                bool sameAsDefault = defaultSite != null && (
                    string.Equals(siteLabel, defaultSite.SiteName, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(defaultSite.SiteId)
                        && (string.Equals(siteLabel, defaultSite.SiteId, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(siteLabel, "W3SVC" + defaultSite.SiteId, StringComparison.OrdinalIgnoreCase))));
                if (sameAsDefault)
                {
                    siteContext = defaultSite;
                }
                else
                {
                    // The label is tried both as a name and as an id. Because RegisterSite also
                    // stores "W3SVC" plus the id as a key, the name lookup finds such labels. An
                    // unknown label keeps the default site.
                    SiteContext labelledSite = FindSite(siteLabel, siteLabel);
                    if (labelledSite != null)
                    {
                        siteContext = labelledSite;
                    }
                }
            }
            else if (!HasField(indexes, "s-sitename"))
            {
                missing.Add("s-sitename");
            }

            // With no registered context, rows are reported under the caller's default name, or
            // "UNKNOWN SITE" if that is null.
            string siteName = siteContext != null ? siteContext.SiteName : (defaultSiteName ?? "UNKNOWN SITE");

            string method = GetValue(values, indexes, "cs-method");
            if (string.IsNullOrWhiteSpace(method) || method == "-")
            {
                if (!HasField(indexes, "cs-method"))
                {
                    missing.Add("cs-method");
                }
                // The marker keeps the column filled and tells readers the value was not logged,
                // as opposed to an empty string.
                method = "NOT_LOGGED_READ_ONLY";
            }
            // Truncate appends "[TRUNCATED]", so a 70-character method becomes its first 64
            // characters plus that marker.
            method = Truncate(method, 64);

            string rawUriStem = GetValue(values, indexes, "cs-uri-stem");
            string uriStem = rawUriStem;
            if (string.IsNullOrWhiteSpace(uriStem) || uriStem == "-")
            {
                if (!HasField(indexes, "cs-uri-stem"))
                {
                    missing.Add("cs-uri-stem");
                }
                uriStem = "NOT_LOGGED_READ_ONLY";
                rawUriStem = string.Empty;
            }
            // Path resolution uses the raw stem cut at 4096 characters with no marker, so the
            // marker never becomes part of a file path. A stem that was not logged is empty here,
            // which makes ResolvePhysical return the unavailable sentinel.
            string physicalUriStem = rawUriStem.Length > 4096 ? rawUriStem.Substring(0, 4096) : rawUriStem;
            uriStem = Truncate(uriStem, 4096);

            string uriQuery = GetValue(values, indexes, "cs-uri-query");
            // A declared query field logged as "-" just means no query string and becomes empty.
            // Only a header without the field gets the not-logged marker.
            if (string.IsNullOrWhiteSpace(uriQuery) || uriQuery == "-")
            {
                if (HasField(indexes, "cs-uri-query"))
                {
                    uriQuery = string.Empty;
                }
                else
                {
                    missing.Add("cs-uri-query");
                    uriQuery = "NOT_LOGGED_READ_ONLY";
                }
            }
            uriQuery = Truncate(uriQuery, 4096);

            // These three return an empty string both for "-" and for an undeclared field. The
            // undeclared case is also added to missing.
            string status = OptionalLoggedValue(values, indexes, "sc-status", missing);
            string substatus = OptionalLoggedValue(values, indexes, "sc-substatus", missing);
            string win32 = OptionalLoggedValue(values, indexes, "sc-win32-status", missing);

            string socketIp = GetValue(values, indexes, "c-ip");
            if (string.IsNullOrWhiteSpace(socketIp) || socketIp == "-")
            {
                if (!HasField(indexes, "c-ip"))
                {
                    missing.Add("c-ip");
                }
                socketIp = "NOT_LOGGED_READ_ONLY";
            }
            socketIp = Truncate(socketIp, 256);

            // The custom client-header names are tried in this order and the first non-blank value
            // wins, even if it is "-". A "-" falls back to the socket address just as an absent
            // value does.
            bool customClientField = HasAnyField(indexes, "CFConnectingIP", "cfconnectingip", "CF-Connecting-IP", "X-Forwarded-For");
            string clientIp = GetAnyValue(values, indexes, "CFConnectingIP", "cfconnectingip", "CF-Connecting-IP", "X-Forwarded-For");
            string clientSource = "CUSTOM_HEADER_LOGGED";
            if (string.IsNullOrWhiteSpace(clientIp) || clientIp == "-")
            {
                if (!customClientField)
                {
                    missing.Add("CF-Connecting-IP custom field");
                }
                clientIp = socketIp;
                clientSource = "SOCKET_CLIENT_FALLBACK";
            }
            else
            {
                // For a forwarded list such as "client, proxy1, proxy2", only the first entry,
                // "client", is kept.
                int comma = clientIp.IndexOf(',');
                if (comma >= 0)
                {
                    clientIp = clientIp.Substring(0, comma).Trim();
                }
            }
            clientIp = Truncate(clientIp, 256);

            // Country and the ray id below follow the same pattern: the first declared non-blank
            // value is taken, and "-" or an absence becomes the not-logged marker.
            string country = GetAnyValue(values, indexes, "CFIPCountry", "cfipcountry", "CF-IPCountry");
            if (string.IsNullOrWhiteSpace(country) || country == "-")
            {
                if (!HasAnyField(indexes, "CFIPCountry", "cfipcountry", "CF-IPCountry"))
                {
                    missing.Add("CF-IPCountry custom field");
                }
                country = "NOT_LOGGED_READ_ONLY";
            }
            country = Truncate(country, 64);

            string cfRay = GetAnyValue(values, indexes, "CFRay", "cfray", "CF-Ray");
            if (string.IsNullOrWhiteSpace(cfRay) || cfRay == "-")
            {
                if (!HasAnyField(indexes, "CFRay", "cfray", "CF-Ray"))
                {
                    missing.Add("CF-Ray custom field");
                }
                cfRay = "NOT_LOGGED_READ_ONLY";
            }
            cfRay = Truncate(cfRay, 256);

            // The long and short field spellings are both accepted, so either header form fills
            // the same value.
            string userAgent = GetAnyValue(values, indexes, "cs(User-Agent)", "cs-user-agent");
            if (string.IsNullOrWhiteSpace(userAgent) || userAgent == "-")
            {
                if (!HasAnyField(indexes, "cs(User-Agent)", "cs-user-agent"))
                {
                    missing.Add("cs(User-Agent)");
                }
                userAgent = "NOT_LOGGED_READ_ONLY";
            }
            userAgent = Truncate(userAgent, 4096);

            string rawReferer = GetAnyValue(values, indexes, "cs(Referer)", "cs-referer");
            string referer = rawReferer;
            if (string.IsNullOrWhiteSpace(referer) || referer == "-")
            {
                if (!HasAnyField(indexes, "cs(Referer)", "cs-referer"))
                {
                    missing.Add("cs(Referer)");
                }
                // A declared referer field with no value is reported as NOT_PROVIDED. Only an
                // undeclared field gets the not-logged marker, so the two cases stay apart in the
                // detail output.
                referer = HasAnyField(indexes, "cs(Referer)", "cs-referer") ? "NOT_PROVIDED" : "NOT_LOGGED_READ_ONLY";
            }
            referer = Truncate(referer, 4096);

            string version = GetValue(values, indexes, "cs-version");
            if (string.IsNullOrWhiteSpace(version) || version == "-")
            {
                if (!HasField(indexes, "cs-version"))
                {
                    missing.Add("cs-version");
                }
                version = "NOT_LOGGED_READ_ONLY";
            }
            version = Truncate(version, 128);

            // Presence comes from the header, not from the row. A declared byte field holding "-"
            // still counts as logged, with a value of 0 from ParseInt64.
            bool hasBytesSent = HasField(indexes, "sc-bytes");
            bool hasBytesReceived = HasField(indexes, "cs-bytes");
            bool hasTimeTaken = HasField(indexes, "time-taken");
            if (!hasBytesSent) missing.Add("sc-bytes");
            if (!hasBytesReceived) missing.Add("cs-bytes");
            if (!hasTimeTaken) missing.Add("time-taken");

            long bytesSent = hasBytesSent ? ParseInt64(GetValue(values, indexes, "sc-bytes")) : 0L;
            long bytesReceived = hasBytesReceived ? ParseInt64(GetValue(values, indexes, "cs-bytes")) : 0L;
            // The throughput below is bytes × 8 / (ms × 1000), which is megabits per second. For
            // 4096 bytes in 10 ms that gives 32768 / 10000 = 3.2768, rounded to 3.277.
            long timeTaken = hasTimeTaken ? ParseInt64(GetValue(values, indexes, "time-taken")) : 0L;

            // Requests under 5 ms cannot produce meaningful single-request
            // telemetry, so such small samples are not converted into an
            // artificial throughput spike.
            double? requestMbps = hasBytesSent && hasTimeTaken && timeTaken >= 5L
                ? (double?)Math.Round((bytesSent * 8.0) / (timeTaken * 1000.0), 3)
                : null;

            // This label depends only on whether a custom client header supplied the address. It
            // does not depend on which other fields are present.
            string dataQuality = clientSource == "CUSTOM_HEADER_LOGGED"
                ? "Cloudflare/Proxy"
                : "Direct or proxy socket only";

            int statusCode;
            // An unparsable or empty status becomes 0, which falls outside every error range, so
            // such rows are never counted as 4xx or 5xx.
            if (!int.TryParse(status, NumberStyles.Integer, CultureInfo.InvariantCulture, out statusCode))
            {
                statusCode = 0;
            }
            string transferSemantic = GetTransferSemantic(method, statusCode);
            string classification = GetClassification(method, uriStem, userAgent);
            // Aggregates and the recent window use local machine time. The CSV carries both local
            // and UTC forms.
            DateTime localEvent = eventUtc.ToLocalTime();

            // Duplicate names are removed case-insensitively in first-seen order, for example
            // "MISSING: cs-bytes; time-taken". An inferred timestamp adds its own suffix so it
            // shows even when no field is missing.
            string fieldQuality = missing.Count == 0 ? "ALL_REQUESTED_FIELDS_LOGGED" : ("MISSING: " + string.Join("; ", Unique(missing).ToArray()));
            if (timestampConfidence != "LOGGED_UTC")
            {
                fieldQuality += "; TIMESTAMP=" + timestampConfidence;
            }

            result.Accepted++;
            // This holds the time of the last accepted row in input order, not the latest time
            // seen.
            result.LastRecordUtc = eventUtc;
            if (hasBytesSent)
            {
                result.LoggedBytesSent += bytesSent;
                result.BytesSentLoggedRequests++;
            }
            if (hasBytesReceived)
            {
                result.LoggedBytesReceived += bytesReceived;
                result.BytesReceivedLoggedRequests++;
            }
            if (hasTimeTaken)
            {
                result.TimedRequests++;
            }
            if (statusCode >= 400 && statusCode < 500) result.Http4xx++;
            if (statusCode >= 500) result.Http5xx++;

            // Rows are kept by count: with N = 3, accepted rows 1, 4, 7 and so on are kept, since
            // Accepted % 3 == 1. Any row with status 400 or above is kept regardless. With N = 1
            // the first test short-circuits, because x % 1 is never 1.
            bool retainOutcome = statusCode >= 400;
            bool retainSampledDetail = detailSampleEvery <= 1
                || result.Accepted % detailSampleEvery == 1L;
            bool retainDetail = retainSampledDetail || retainOutcome;
            bool retainPhysical = retainOutcome || retainSampledDetail || detailSampleEvery <= 1;
            // Physical lookup runs for every row, but only retained rows may probe the disk. Other
            // rows get a cached result or the deferred sentinel.
            PhysicalResolution physical = ResolvePhysical(
                siteContext,
                physicalUriStem,
                retainPhysical,
                ref physicalProbeBudget);

            // The status-per-site key joins status and site with a pipe, for example
            // "404|ProbeSite". The status and classification maps have no key cap here.
            string statusKey = string.IsNullOrWhiteSpace(status) ? "NOT_LOGGED_READ_ONLY" : status;
            Increment(result.Statuses, statusKey);
            Increment(result.StatusSites, statusKey + "|" + siteName);
            string methodKey = string.IsNullOrWhiteSpace(method) ? "NOT_LOGGED_READ_ONLY" : method;
            // After 256 distinct methods, any new method is counted under one shared overflow key.
            // Methods already present keep their own counters.
            if (!result.Methods.ContainsKey(methodKey) && result.Methods.Count >= 256)
            {
                methodKey = "__OTHER_HTTP_METHODS__";
            }
            Increment(result.Methods, methodKey);
            string userAgentKey = userAgent;
            // User agents work the same way with a cap of 2000 distinct values.
            if (!result.UserAgents.ContainsKey(userAgentKey) && result.UserAgents.Count >= 2000)
            {
                userAgentKey = "__OTHER_USER_AGENTS__";
            }
            Increment(result.UserAgents, userAgentKey);
            Increment(result.Classifications, classification);

            // Once the map holds the limit of distinct sites, each new site shares the overflow
            // entry. That entry is itself a key, so the map can hold the limit plus one. With a
            // limit of 500, the 501st and later sites all add to "__OTHER__".
            string siteKey = siteName;
            if (!sites.ContainsKey(siteKey)
                && sites.Count >= Math.Max(1, maxUniqueSiteEntries))
            {
                siteKey = "__OVERFLOW_UNIQUE_SITE_KEYS__";
            }
            FastW3CSiteDelta siteDelta;
            if (!sites.TryGetValue(siteKey, out siteDelta))
            {
                siteDelta = new FastW3CSiteDelta();
                siteDelta.SiteName = siteKey == "__OVERFLOW_UNIQUE_SITE_KEYS__" ? "__OTHER__" : siteName;
                sites.Add(siteKey, siteDelta);
            }
            siteDelta.Requests++;
            if (hasBytesSent)
            {
                siteDelta.BytesSent += bytesSent;
                siteDelta.BytesSentLoggedRequests++;
            }
            if (hasBytesReceived)
            {
                siteDelta.BytesReceived += bytesReceived;
                siteDelta.BytesReceivedLoggedRequests++;
            }
            if (hasTimeTaken)
            {
                siteDelta.TotalTimeMs += timeTaken;
                siteDelta.TimedRequests++;
            }
            // MaxTimeMs takes 0 when time-taken is not logged, which cannot lower an existing
            // maximum.
            siteDelta.MaxTimeMs = Math.Max(siteDelta.MaxTimeMs, timeTaken);
            if (requestMbps.HasValue)
            {
                // LastRequestMbps is left untouched by rows under 5 ms or without size and time,
                // so it holds the last rate that could be computed.
                siteDelta.LastRequestMbps = requestMbps.Value;
                siteDelta.MaxSingleRequestMbps = Math.Max(siteDelta.MaxSingleRequestMbps, requestMbps.Value);
            }
            if (statusCode >= 400 && statusCode < 500) siteDelta.Errors4xx++;
            if (statusCode >= 500) siteDelta.Errors5xx++;
            siteDelta.LastAccess = localEvent;

            // File entries are keyed by site and stem together, so the same URL on two sites stays
            // separate, up to maxUniqueFileEntries.
            string fileKey = siteName + "|" + uriStem;
            if (!files.ContainsKey(fileKey)
                && files.Count >= Math.Max(1, maxUniqueFileEntries))
            {
                fileKey = "__OVERFLOW_UNIQUE_FILE_KEYS__";
            }
            FastW3CFileDelta fileDelta;
            if (!files.TryGetValue(fileKey, out fileDelta))
            {
                fileDelta = new FastW3CFileDelta();
                fileDelta.SiteName = fileKey == "__OVERFLOW_UNIQUE_FILE_KEYS__" ? "__OTHER__" : siteName;
                fileDelta.UriStem = fileKey == "__OVERFLOW_UNIQUE_FILE_KEYS__" ? "__OTHER_UNIQUE_URLS__" : uriStem;
                // The physical resolution is copied when the entry is created. The later checks
                // fill in a missing path and refresh the size, so an early deferred lookup can be
                // replaced by a resolved one later in the batch.
                fileDelta.PhysicalFile = physical.Path;
                fileDelta.PhysicalFileSizeBytes = physical.Size;
                fileDelta.LastDownloadStatus = string.Empty;
                fileDelta.LastUploadStatus = string.Empty;
                files.Add(fileKey, fileDelta);
            }
            fileDelta.Requests++;
            if (hasBytesSent)
            {
                fileDelta.BytesSent += bytesSent;
                fileDelta.BytesSentLoggedRequests++;
            }
            if (hasBytesReceived)
            {
                fileDelta.BytesReceived += bytesReceived;
                fileDelta.BytesReceivedLoggedRequests++;
            }

            // Each row increments exactly one semantic counter. The rest of the transfer
            // semantics, including OTHER_RESPONSE, fall to OtherRequests.
            switch (transferSemantic)
            {
                case "DOWNLOAD":
                    fileDelta.DownloadRequests++;
                    if (hasBytesSent) fileDelta.DownloadBytesSent += bytesSent;
                    // Only download and upload rows update these last-status and last-access
                    // fields. The general LastStatus below changes on every row.
                    fileDelta.LastDownloadStatus = status;
                    fileDelta.LastDownloadAccess = localEvent;
                    break;
                case "UPLOAD":
                    fileDelta.UploadRequests++;
                    if (hasBytesReceived) fileDelta.UploadBytesReceived += bytesReceived;
                    fileDelta.LastUploadStatus = status;
                    fileDelta.LastUploadAccess = localEvent;
                    break;
                case "SUBMISSION":
                    fileDelta.SubmissionRequests++;
                    if (hasBytesReceived) fileDelta.SubmissionBytesReceived += bytesReceived;
                    break;
                case "METADATA":
                    fileDelta.MetadataRequests++;
                    break;
                case "WEBDAV_ACTION":
                    fileDelta.ActionRequests++;
                    break;
                case "CACHE_VALIDATION":
                    fileDelta.CacheValidationRequests++;
                    break;
                default:
                    fileDelta.OtherRequests++;
                    break;
            }
            if (hasTimeTaken)
            {
                fileDelta.TotalTimeMs += timeTaken;
                fileDelta.TimedRequests++;
            }
            fileDelta.MaxTimeMs = Math.Max(fileDelta.MaxTimeMs, timeTaken);
            if (requestMbps.HasValue)
            {
                fileDelta.LastRequestMbps = requestMbps.Value;
                fileDelta.MaxSingleRequestMbps = Math.Max(fileDelta.MaxSingleRequestMbps, requestMbps.Value);
            }
            // A size of 0 means unknown or not probed, so it never overwrites a size found
            // earlier.
            if (physical.Size > 0L)
            {
                fileDelta.PhysicalFileSizeBytes = physical.Size;
            }
            if (statusCode >= 400) fileDelta.Errors++;
            fileDelta.LastStatus = status;
            fileDelta.LastClient = clientIp;
            fileDelta.LastCountry = country;
            fileDelta.LastMethod = method;
            fileDelta.LastTransferSemantic = transferSemantic;
            fileDelta.LastAccess = localEvent;
            if (string.IsNullOrWhiteSpace(fileDelta.PhysicalFile) && !string.IsNullOrWhiteSpace(physical.Path))
            {
                fileDelta.PhysicalFile = physical.Path;
            }

            // Clients are keyed by address and country together, so one address reported with two
            // countries makes two entries.
            string clientKey = clientIp + "|" + country;
            if (!clients.ContainsKey(clientKey)
                && clients.Count >= Math.Max(1, maxUniqueClientEntries))
            {
                clientKey = "__OVERFLOW_UNIQUE_CLIENT_KEYS__";
            }
            FastW3CClientDelta clientDelta;
            if (!clients.TryGetValue(clientKey, out clientDelta))
            {
                clientDelta = new FastW3CClientDelta();
                clientDelta.ClientIP = clientKey == "__OVERFLOW_UNIQUE_CLIENT_KEYS__" ? "__OTHER__" : clientIp;
                clientDelta.Country = clientKey == "__OVERFLOW_UNIQUE_CLIENT_KEYS__" ? "__OTHER__" : country;
                clients.Add(clientKey, clientDelta);
            }
            clientDelta.Requests++;
            if (hasBytesSent) clientDelta.BytesSent += bytesSent;
            if (hasBytesReceived) clientDelta.BytesReceived += bytesReceived;
            if (statusCode >= 400) clientDelta.Errors++;
            clientDelta.LastUri = uriStem;
            clientDelta.LastAccess = localEvent;

            // The window is a ring of 250. When it is full, the oldest entry is dequeued and its
            // object reused for this row, so the queue never exceeds 250 and no new object is
            // allocated.
            FastW3CRecentRequest request = recent.Count >= 250 ? recent.Dequeue() : new FastW3CRecentRequest();
            request.Time = localEvent;
            request.Site = siteName;
            request.Method = method;
            request.Uri = uriStem;
            request.Status = status;
            request.Client = clientIp;
            request.Country = country;
            request.Bytes = hasBytesSent ? (long?)bytesSent : null;
            request.BytesReceived = hasBytesReceived ? (long?)bytesReceived : null;
            request.TransferSemantic = transferSemantic;
            request.TimeMs = hasTimeTaken ? (long?)timeTaken : null;
            request.Mbps = requestMbps;
            // The sampling note below is appended after this assignment, and strings are
            // immutable, so recent-window rows never carry it.
            request.DataQuality = fieldQuality;
            recent.Enqueue(request);

            // Only sampled runs mark detail rows. An error kept solely for its status is labelled
            // as always retained; the others are labelled with the sampling ratio.
            if (retainDetail && detailSampleEvery > 1)
            {
                fieldQuality += retainOutcome && !retainSampledDetail
                    ? "; HIGH_LOAD_ERROR_ALWAYS_RETAINED"
                    : "; HIGH_LOAD_DETAIL_SAMPLE_1_OF_" + detailSampleEvery.ToString(CultureInfo.InvariantCulture);
            }

            // This check comes before the sampling check, so with detail off every accepted row
            // counts as dropped, not sampled out. The volume self-test relies on this.
            if (!detailEnabled)
            {
                result.CsvRowsDropped++;
                return;
            }

            if (!retainDetail)
            {
                // Sampling is not loss: every accepted request still updates
                // exact security, site, URL, bandwidth and request totals.
                result.CsvRowsSampledOut++;
                return;
            }

            // The order of this array is the CSV column order, 32 columns, and no header row is
            // written here. Unlogged numeric columns are empty strings rather than 0, and the
            // three has-flags show which zeros are real.
            object[] detail = new object[]
            {
                localEvent.ToString("o", CultureInfo.InvariantCulture),
                eventUtc.ToString("o", CultureInfo.InvariantCulture),
                timestampConfidence,
                siteName,
                method,
                uriStem,
                uriQuery,
                physical.Path,
                physical.State,
                physical.Size,
                dataQuality,
                classification,
                status,
                substatus,
                win32,
                socketIp,
                clientIp,
                clientSource,
                country,
                cfRay,
                hasBytesSent ? (object)bytesSent : string.Empty,
                hasBytesReceived ? (object)bytesReceived : string.Empty,
                hasTimeTaken ? (object)timeTaken : string.Empty,
                requestMbps.HasValue ? (object)requestMbps.Value : string.Empty,
                hasBytesSent,
                hasBytesReceived,
                hasTimeTaken,
                version,
                userAgent,
                referer,
                fieldQuality,
                logPath
            };

            // Each field is capped at maxOutputFieldChars, with a floor of 256, on top of the
            // per-field truncation done above.
            string csv = BuildCsvLine(detail, maxOutputFieldChars);
            // The cost is counted in UTF-8 and includes the line terminator, so the budget matches
            // what WriteLine emits for Environment.NewLine.
            long bytesNeeded = Utf8.GetByteCount(csv + Environment.NewLine);
            // The budget is only charged after a successful write. A row that fails to write does
            // not consume bytes.
            if (bytesNeeded <= detailBytesRemaining)
            {
                try
                {
                    detailWriter.WriteLine(csv);
                    detailBytesRemaining -= bytesNeeded;
                    result.CsvBytesWritten += bytesNeeded;
                    result.CsvRowsWritten++;
                }
                catch (Exception ex)
                {
                    // Only these four I/O and writer-state exception types are absorbed. Any other
                    // exception propagates and ends the batch.
                    if (!(ex is IOException)
                        && !(ex is ObjectDisposedException)
                        && !(ex is UnauthorizedAccessException)
                        && !(ex is InvalidOperationException))
                    {
                        throw;
                    }

                    // Stop detail output for the rest of the batch while
                    // keeping the aggregates gathered so far.
                    detailEnabled = false;
                    result.CsvWriteError = true;
                    // Only the first failure's message is kept, cut at 1024 characters.
                    if (string.IsNullOrWhiteSpace(result.CsvWriteErrorMessage))
                    {
                        result.CsvWriteErrorMessage = Truncate(ex.Message, 1024);
                    }
                    result.CsvRowsDropped++;
                }
            }
            else
            {
                // One row that does not fit turns detail off for the rest of the batch, even if
                // later rows are shorter. That row and all later ones count as dropped.
                detailEnabled = false;
                result.CsvLimitHit = true;
                result.CsvRowsDropped++;
            }
        }

        /// <summary>
        /// The name is tried before the id. ProcessRecord passes the same label as both, so a label
        /// found as a name is never looked up as an id.
        /// </summary>
        private static SiteContext FindSite(string name, string id)
        {
            lock (Sync)
            {
                SiteContext context;
                if (!string.IsNullOrWhiteSpace(name) && Sites.TryGetValue(name, out context))
                {
                    return context;
                }
                if (!string.IsNullOrWhiteSpace(id) && Sites.TryGetValue(id, out context))
                {
                    return context;
                }
                return null;
            }
        }

        /// <summary>
        /// Maps a site and URL stem to a file path, a size and a state string. The result comes
        /// from the shared cache, from a disk probe that uses up one unit of the batch budget, or
        /// from one of three shared sentinels. The sentinels are never cached, so a deferred stem
        /// can still be probed later.
        /// </summary>
        private static PhysicalResolution ResolvePhysical(
            SiteContext site,
            string uriStem,
            bool allowProbe,
            ref int physicalProbeBudget)
        {
            if (site == null || string.IsNullOrWhiteSpace(uriStem))
            {
                return PhysicalUnavailable;
            }

            // The cache key includes name and id, so two registrations of the same name with
            // different ids keep separate entries. Re-registering a site does not remove its
            // earlier entries; only Reset does.
            string key = site.SiteName + "|" + site.SiteId + "|" + uriStem;
            lock (Sync)
            {
                PhysicalResolution cached;
                // Cached results are returned even when this row may not probe or the budget is
                // spent. That is how sampled batches with zero budget still get paths.
                if (PhysicalCache.TryGetValue(key, out cached))
                {
                    return cached;
                }

                // Once the cache is full, uncached stems get the saturated sentinel with no disk
                // access.
                if (PhysicalCache.Count >= MaxPhysicalCacheEntries)
                {
                    return PhysicalCacheSaturated;
                }
            }

            // The lock is released before this point, so disk probes run unlocked and two batches
            // can resolve the same key at once. The later store wins.
            if (!allowProbe || physicalProbeBudget <= 0)
            {
                return PhysicalLookupDeferred;
            }
            physicalProbeBudget--;

            string decoded;
            // Percent-escapes are decoded before mapping, so "%20" and "%2e" take effect in the
            // path. Malformed escaping keeps the raw stem.
            try { decoded = Uri.UnescapeDataString(uriStem); } catch { decoded = uriStem; }

            PhysicalResolution result = new PhysicalResolution();
            result.Path = string.Empty;
            result.Size = 0L;
            result.State = "NO_MAPPING_FOUND";

            // Mappings come longest first, and every branch below breaks, so the first prefix that
            // matches decides the result even if the file lies under a shorter mapping.
            foreach (SiteMapping mapping in site.Mappings)
            {
                string virtualPath = mapping.VirtualPath ?? "/";
                string relative;
                if (virtualPath == "/")
                {
                    relative = decoded.TrimStart('/');
                }
                else if (string.Equals(decoded, virtualPath, StringComparison.OrdinalIgnoreCase)
                    || decoded.StartsWith(virtualPath.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                {
                    // The prefix must end at a segment boundary. With "/app", the stem
                    // "/app/img/a.png" gives "img/a.png", "/app" alone gives an empty string (the
                    // root itself), and "/application" does not match.
                    relative = decoded.Substring(virtualPath.Length).TrimStart('/');
                }
                else
                {
                    continue;
                }

                try
                {
                    string relativeOs = relative.Replace('/', Path.DirectorySeparatorChar);
                    // GetFullPath resolves ".." segments, so the check below compares the final
                    // location with the mapping root.
                    string root = Path.GetFullPath(mapping.PhysicalPath);
                    string candidate = Path.GetFullPath(string.IsNullOrWhiteSpace(relativeOs) ? root : Path.Combine(root, relativeOs));
                    // The trailing separator in the prefix keeps a sibling folder whose name
                    // begins with the root's name from passing the prefix test.
                    string rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

                    // A candidate that resolves outside the root is reported with no path and
                    // stops the search.
                    if (!string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase)
                        && !candidate.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Path = string.Empty;
                        result.State = "BLOCKED_OUTSIDE_SITE_ROOT";
                        break;
                    }

                    if (File.Exists(candidate))
                    {
                        result.Path = candidate;
                        result.State = "EXACT_EXISTING_FILE";
                        // A failure reading the length leaves the path and state in place with a
                        // size of 0.
                        try { result.Size = new FileInfo(candidate).Length; } catch { result.Size = 0L; }
                        break;
                    }

                    if (Directory.Exists(candidate))
                    {
                        result.Path = candidate;
                        result.State = "MAPPED_CANDIDATE_OR_DYNAMIC_ROUTE";
                        // For a folder, the default documents are tried in list order and the
                        // first existing one becomes the path. With none found, the folder itself
                        // is reported with size 0.
                        foreach (string document in DefaultDocuments)
                        {
                            string probe = Path.Combine(candidate, document);
                            if (File.Exists(probe))
                            {
                                result.Path = probe;
                                result.State = "EXACT_EXISTING_FILE";
                                try { result.Size = new FileInfo(probe).Length; } catch { result.Size = 0L; }
                                break;
                            }
                        }
                        break;
                    }

                    // A path with no file or folder on disk is still reported as a candidate,
                    // because it can be a dynamic route.
                    result.Path = candidate;
                    result.State = "MAPPED_CANDIDATE_OR_DYNAMIC_ROUTE";
                    break;
                }
                catch
                {
                    // Any exception while building the path, such as invalid characters, gives
                    // NO_MAPPING_FOUND and ends the search. The same state results when no mapping
                    // matches, including for a site with no mappings.
                    result = new PhysicalResolution();
                    result.Path = string.Empty;
                    result.Size = 0L;
                    result.State = "NO_MAPPING_FOUND";
                    break;
                }
            }

            // The size is checked again under the lock because other batches may have filled the
            // cache during the unlocked probe. A result that no longer fits is returned but not
            // stored.
            lock (Sync)
            {
                if (PhysicalCache.Count < MaxPhysicalCacheEntries)
                {
                    PhysicalCache[key] = result;
                }
            }
            return result;
        }

        /// <summary>
        /// Names map to positions case-insensitively. A name listed twice keeps its last position.
        /// </summary>
        private static Dictionary<string, int> BuildIndexes(string[] fields)
        {
            Dictionary<string, int> indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (fields == null)
            {
                return indexes;
            }
            for (int i = 0; i < fields.Length; i++)
            {
                indexes[fields[i]] = i;
            }
            return indexes;
        }

        /// <summary>
        /// Splits on any run of Unicode whitespace and never yields empty tokens. A blank or null
        /// input gives an empty array, which ProcessBatch treats as no header.
        /// </summary>
        private static string[] SplitWhitespace(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new string[0];
            }

            List<string> parts = new List<string>();
            int position = 0;
            while (position < value.Length)
            {
                while (position < value.Length && char.IsWhiteSpace(value[position]))
                {
                    position++;
                }
                if (position >= value.Length)
                {
                    break;
                }

                int start = position;
                while (position < value.Length && !char.IsWhiteSpace(value[position]))
                {
                    position++;
                }
                parts.Add(value.Substring(start, position - start));
            }
            return parts.ToArray();
        }

        private static bool HasField(Dictionary<string, int> indexes, string name)
        {
            return indexes.ContainsKey(name);
        }

        private static bool HasAnyField(Dictionary<string, int> indexes, params string[] names)
        {
            foreach (string name in names)
            {
                if (indexes.ContainsKey(name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An undeclared name, or a position beyond the row, gives an empty string, which callers
        /// treat like "-".
        /// </summary>
        private static string GetValue(string[] values, Dictionary<string, int> indexes, string name)
        {
            int index;
            if (!indexes.TryGetValue(name, out index) || index < 0 || index >= values.Length)
            {
                return string.Empty;
            }
            return values[index];
        }

        /// <summary>
        /// The names are tried in order and the first non-blank value is returned. A "-" counts as
        /// non-blank and is returned as is.
        /// </summary>
        private static string GetAnyValue(string[] values, Dictionary<string, int> indexes, params string[] names)
        {
            foreach (string name in names)
            {
                string value = GetValue(values, indexes, name);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// A value of "-" and an undeclared field both return an empty string, but only the
        /// undeclared case is added to missing.
        /// </summary>
        private static string OptionalLoggedValue(string[] values, Dictionary<string, int> indexes, string name, List<string> missing)
        {
            string value = GetValue(values, indexes, name);
            if (!string.IsNullOrWhiteSpace(value) && value != "-")
            {
                return value;
            }

            if (!HasField(indexes, name))
            {
                missing.Add(name);
            }
            return string.Empty;
        }

        /// <summary>
        /// Unparsable text, "-", overflow and negative numbers all become 0, so the byte and time
        /// sums only ever grow.
        /// </summary>
        private static long ParseInt64(string value)
        {
            long parsed;
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) || parsed < 0)
            {
                return 0L;
            }
            return parsed;
        }

        /// <summary>
        /// The method is trimmed and upper-cased first. GET splits by status: 304 gives
        /// CACHE_VALIDATION, other 2xx except 204 (including 206) give DOWNLOAD, and anything else,
        /// including 204 and 4xx, gives OTHER_RESPONSE. Unlisted methods, such as the not-logged
        /// marker, also give OTHER_RESPONSE.
        /// </summary>
        private static string GetTransferSemantic(string method, int statusCode)
        {
            string normalized = (method ?? string.Empty).Trim().ToUpperInvariant();
            if (normalized == "GET")
            {
                if (statusCode == 304) return "CACHE_VALIDATION";
                return statusCode >= 200 && statusCode < 300 && statusCode != 204 ? "DOWNLOAD" : "OTHER_RESPONSE";
            }
            if (normalized == "HEAD") return "CACHE_VALIDATION";
            if (normalized == "PUT" || normalized == "PATCH") return "UPLOAD";
            if (normalized == "POST") return "SUBMISSION";
            if (normalized == "PROPFIND" || normalized == "OPTIONS") return "METADATA";
            if (normalized == "MOVE" || normalized == "COPY" || normalized == "DELETE" || normalized == "MKCOL" || normalized == "LOCK" || normalized == "UNLOCK") return "WEBDAV_ACTION";
            return "OTHER_RESPONSE";
        }

        /// <summary>
        /// The checks run in order and the first one that matches wins. A PROPFIND to a probe path
        /// is WEBDAV, and a probe path requested by a bot agent is a probe. PATCH and OPTIONS are
        /// not in the method set here.
        /// </summary>
        private static string GetClassification(string method, string uriStem, string userAgent)
        {
            string normalized = (method ?? string.Empty).ToUpperInvariant();
            if (normalized == "PROPFIND" || normalized == "PUT" || normalized == "MOVE" || normalized == "DELETE" || normalized == "MKCOL" || normalized == "COPY" || normalized == "LOCK" || normalized == "UNLOCK")
            {
                return "WEBDAV";
            }
            // Both patterns are unanchored and case-insensitive, so they match anywhere in the
            // stem or agent; an agent containing "Robot" matches the bot pattern.
            if (ProbePath.IsMatch(uriStem ?? string.Empty))
            {
                return "AUTOMATED_PROBE_HEURISTIC";
            }
            if (BotAgent.IsMatch(userAgent ?? string.Empty))
            {
                return "BOT_OR_AUTOMATION_HEURISTIC";
            }
            return "STANDARD_OR_UNCLASSIFIED";
        }

        /// <summary>
        /// TryGetValue leaves existing at 0 when the key is absent, so one assignment covers both
        /// new and existing keys.
        /// </summary>
        private static void Increment(Dictionary<string, long> values, string key)
        {
            long existing;
            values.TryGetValue(key, out existing);
            values[key] = existing + 1L;
        }

        /// <summary>
        /// Order of first appearance is kept, and later duplicates differing only in case are
        /// dropped.
        /// </summary>
        private static List<string> Unique(List<string> values)
        {
            List<string> result = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string value in values)
            {
                if (seen.Add(value))
                {
                    result.Add(value);
                }
            }
            return result;
        }

        /// <summary>
        /// The marker is added after the cut, so the result can be up to eleven characters longer
        /// than the limit.
        /// </summary>
        private static string Truncate(string value, int length)
        {
            if (value == null)
            {
                return string.Empty;
            }
            if (value.Length <= length)
            {
                return value;
            }
            return value.Substring(0, length) + "[TRUNCATED]";
        }

        /// <summary>
        /// Every field is quoted and inner quotes are doubled, so He said "hi" becomes "He said
        /// ""hi""". Commas and line breaks stay inside the quotes.
        /// </summary>
        private static string BuildCsvLine(object[] values, int maxOutputFieldChars)
        {
            StringBuilder sb = new StringBuilder();
            // Caller values below 256 are raised to 256.
            int cap = Math.Max(256, maxOutputFieldChars);
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                string s;
                if (values[i] == null)
                {
                    s = string.Empty;
                }
                else if (values[i] is IFormattable)
                {
                    // Numbers use invariant formatting, so a decimal point is never a comma.
                    // Booleans are not IFormattable and go through Convert.ToString, giving "True"
                    // or "False".
                    s = ((IFormattable)values[i]).ToString(null, CultureInfo.InvariantCulture);
                }
                else
                {
                    s = Convert.ToString(values[i], CultureInfo.InvariantCulture) ?? string.Empty;
                }

                if (s.Length > cap)
                {
                    s = s.Substring(0, cap) + "[TRUNCATED]";
                }
                sb.Append('"');
                sb.Append(s.Replace("\"", "\"\""));
                sb.Append('"');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Runs five fixtures through ProcessBatch and returns a pass token; any failed expectation
        /// throws InvalidOperationException with a description.
        /// </summary>
        public static string RunSelfTest()
        {
            // Reset clears the shared registry and cache for the whole process, so sites
            // registered by other callers are gone after this test. It registers one site with no
            // mappings, so every lookup that probes returns NO_MAPPING_FOUND.
            Reset();
            RegisterSite("ProbeSite", "77", new string[0], new string[0]);
            string[] fields = new string[]
            {
                "date", "time", "s-sitename", "c-ip", "cs-method", "cs-uri-stem", "cs-uri-query",
                "sc-status", "sc-substatus", "sc-win32-status", "sc-bytes", "cs-bytes", "time-taken", "cs(User-Agent)"
            };
            string[] detailFields = new string[]
            {
                "date", "time", "s-sitename", "s-computername", "s-ip", "cs-method",
                "cs-uri-stem", "cs-uri-query", "s-port", "cs-username", "c-ip", "cs-version",
                "cs(User-Agent)", "cs(Referer)", "sc-status", "sc-substatus", "sc-win32-status",
                "sc-bytes", "cs-bytes", "time-taken", "CFConnectingIP", "CFIPCountry", "CFRay", "X-Forwarded-For"
            };
            StringBuilder sb = new StringBuilder();
            // Each row has the 24 values matching detailFields. The monitoring start is one minute
            // earlier, so no row is skipped as before the start.
            for (int i = 0; i < 100000; i++)
            {
                sb.Append("2026-08-20 18:00:00 W3SVC77 SERVER01 10.0.0.10 GET /load/representative-wide-path/asset.bin token=abcdefghijklmnopqrstuvwxyz0123456789 443 - 192.0.2.10 HTTP/2 IISMonitor-FastPath/1.0 https://example.test/referrer 200 0 0 4096 256 10 198.51.100.10 US 1234567890abcdef-IAD 198.51.100.10\r\n");
            }

            DateTime started = DateTime.UtcNow;
            // Detail is suspended with no writer and the sample ratio is 100, so the probe budget
            // is 0 and every row counts as dropped. The sum check is 100,000 rows × 4096 bytes =
            // 409,600,000.
            FastW3CBatchResult result = ProcessBatch(sb.ToString(), detailFields, "ProbeSite", "77", "probe.log", new DateTime(2026, 8, 20, 17, 59, 0, DateTimeKind.Utc), null, 0L, true, 100, 8192, 500, 10000, 5000);
            double seconds = (DateTime.UtcNow - started).TotalSeconds;
            // One site, one URL and one client-country pair are expected because every row is
            // identical. The window must stop at 250.
            if (result.Accepted != 100000L || result.DataLinesSeen != 100000L || result.LoggedBytesSent != 409600000L || result.CsvRowsWritten != 0L || result.CsvRowsSampledOut != 0L || result.CsvRowsDropped != 100000L)
            {
                throw new InvalidOperationException("The native W3C batch parser lost request totals during its 100,000-row fixture.");
            }
            if (result.Sites.Count != 1 || result.Files.Count != 1 || result.Clients.Count != 1 || result.Sites[0].Requests != 100000L)
            {
                throw new InvalidOperationException("The native W3C batch parser lost aggregate keys during its volume fixture.");
            }
            if (result.RecentRequests.Count != 250)
            {
                throw new InvalidOperationException("The native W3C batch parser did not keep the recent-request window bounded at 250 rows.");
            }
            // The elapsed time is measured with DateTime.UtcNow around the call, so the 1.5-second
            // ceiling includes building no input, only parsing.
            if (seconds > 1.50)
            {
                throw new InvalidOperationException("The native W3C batch parser exceeded the 1.5-second 100,000-wide-row release ceiling: " + seconds.ToString("N3", CultureInfo.InvariantCulture) + " seconds.");
            }

            // Detail path: one row written to the CSV writer.
            StringWriter csv = new StringWriter(CultureInfo.InvariantCulture);
            FastW3CBatchResult detailed = ProcessBatch(
                "2026-08-20 18:00:01 W3SVC77 192.0.2.10 GET /detail - 200 0 0 1024 128 20 IISMonitor-FastPath\r\n",
                fields,
                "ProbeSite",
                "77",
                "probe.log",
                new DateTime(2026, 8, 20, 17, 59, 0, DateTimeKind.Utc),
                csv,
                1048576L,
                false,
                1,
                8192,
                500,
                10000,
                5000);
            // The quoted stem in the output shows that the row passed through BuildCsvLine.
            if (detailed.Accepted != 1L || detailed.CsvRowsWritten != 1L || detailed.CsvRowsSampledOut != 0L || detailed.CsvRowsDropped != 0L || csv.ToString().IndexOf("\"/detail\"", StringComparison.Ordinal) < 0)
            {
                throw new InvalidOperationException("The native W3C batch parser did not preserve detailed CSV output.");
            }

            // High-load sampling: every request is counted as written, sampled
            // out or dropped, and HTTP errors are always written.
            StringBuilder sampleFixture = new StringBuilder();
            sampleFixture.Append("2026-08-20 18:00:02 W3SVC77 192.0.2.10 GET /sample-1 - 200 0 0 1024 128 20 IISMonitor-FastPath\r\n");
            sampleFixture.Append("2026-08-20 18:00:03 W3SVC77 192.0.2.10 GET /always-error - 500 0 0 1024 128 20 IISMonitor-FastPath\r\n");
            sampleFixture.Append("2026-08-20 18:00:04 W3SVC77 192.0.2.10 GET /sampled-out-3 - 200 0 0 1024 128 20 IISMonitor-FastPath\r\n");
            sampleFixture.Append("2026-08-20 18:00:05 W3SVC77 192.0.2.10 GET /sample-4 - 200 0 0 1024 128 20 IISMonitor-FastPath\r\n");
            sampleFixture.Append("2026-08-20 18:00:06 W3SVC77 192.0.2.10 GET /sampled-out-5 - 200 0 0 1024 128 20 IISMonitor-FastPath\r\n");
            StringWriter sampledCsv = new StringWriter(CultureInfo.InvariantCulture);
            // With a ratio of 3, accepted rows 1 and 4 are kept by count and row 2 is kept for its
            // 500 status with the always-retained note. Rows 3 and 5 are sampled out, giving 3
            // written, 2 sampled out and 0 dropped.
            FastW3CBatchResult sampled = ProcessBatch(
                sampleFixture.ToString(),
                fields,
                "ProbeSite",
                "77",
                "probe.log",
                new DateTime(2026, 8, 20, 17, 59, 0, DateTimeKind.Utc),
                sampledCsv,
                1048576L,
                false,
                3,
                8192,
                500,
                10000,
                5000);
            string sampledText = sampledCsv.ToString();
            if (sampled.Accepted != 5L
                || sampled.Http5xx != 1L
                || sampled.Sites.Count != 1
                || sampled.Sites[0].Requests != 5L
                || sampled.CsvRowsWritten != 3L
                || sampled.CsvRowsSampledOut != 2L
                || sampled.CsvRowsDropped != 0L
                || checked(sampled.CsvRowsWritten + sampled.CsvRowsSampledOut + sampled.CsvRowsDropped) != sampled.Accepted
                || sampledText.IndexOf("\"/always-error\"", StringComparison.Ordinal) < 0
                || sampledText.IndexOf("HIGH_LOAD_ERROR_ALWAYS_RETAINED", StringComparison.Ordinal) < 0
                || sampledText.IndexOf("\"/sampled-out-3\"", StringComparison.Ordinal) >= 0
                || sampledText.IndexOf("\"/sampled-out-5\"", StringComparison.Ordinal) >= 0)
            {
                throw new InvalidOperationException("The native W3C batch parser did not separate sampled-out detail from dropped detail or retain HTTP errors.");
            }

            // A row that does not fit the byte cap is reported as dropped.
            StringWriter limited = new StringWriter(CultureInfo.InvariantCulture);
            // A one-byte budget cannot hold any row, so the single row turns detail off, sets the
            // limit flag and counts as dropped.
            FastW3CBatchResult capped = ProcessBatch(
                "2026-08-20 18:00:07 W3SVC77 192.0.2.10 GET /limit - 200 0 0 1024 128 20 IISMonitor-FastPath\r\n",
                fields,
                "ProbeSite",
                "77",
                "probe.log",
                new DateTime(2026, 8, 20, 17, 59, 0, DateTimeKind.Utc),
                limited,
                1L,
                false,
                1,
                8192,
                500,
                10000,
                5000);
            if (capped.CsvRowsWritten != 0L || capped.CsvRowsSampledOut != 0L || capped.CsvRowsDropped != 1L || !capped.CsvLimitHit)
            {
                throw new InvalidOperationException("The native W3C batch parser did not report storage-limited detail as dropped.");
            }

            // A throwing writer disables detail output while aggregates are
            // kept and the write failure is reported.
            RejectingDetailWriter rejecting = new RejectingDetailWriter();
            // The first row's write throws an IOException and is dropped. The second finds detail
            // already off and is dropped too, while both still count as accepted.
            FastW3CBatchResult writerFailure = ProcessBatch(
                "2026-08-20 18:00:08 W3SVC77 192.0.2.10 GET /writer-error-1 - 200 0 0 1024 128 20 IISMonitor-FastPath\r\n" +
                "2026-08-20 18:00:09 W3SVC77 192.0.2.10 GET /writer-error-2 - 200 0 0 1024 128 20 IISMonitor-FastPath\r\n",
                fields,
                "ProbeSite",
                "77",
                "probe.log",
                new DateTime(2026, 8, 20, 17, 59, 0, DateTimeKind.Utc),
                rejecting,
                1048576L,
                false,
                1,
                8192,
                500,
                10000,
                5000);
            if (writerFailure.Accepted != 2L
                || writerFailure.CsvRowsWritten != 0L
                || writerFailure.CsvRowsSampledOut != 0L
                || writerFailure.CsvRowsDropped != 2L
                || !writerFailure.CsvWriteError
                || writerFailure.CsvWriteErrorMessage.IndexOf("SELF_TEST_DETAIL_WRITER_REJECTION", StringComparison.Ordinal) < 0)
            {
                throw new InvalidOperationException("The native W3C batch parser did not preserve aggregates after a detail-writer failure.");
            }

            return "PASS:HIGH_THROUGHPUT_W3C_100000_ROWS";
        }

        /// <summary>
        /// One lock guards both static dictionaries: registration, lookup, cache reads and cache
        /// writes.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Holds each registered context under its name, id and "W3SVC" id key, case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, SiteContext> Sites = new Dictionary<string, SiteContext>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lives until Reset and is shared by all batches. Its keys are site name, id and raw stem,
        /// compared case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, PhysicalResolution> PhysicalCache = new Dictionary<string, PhysicalResolution>(StringComparer.OrdinalIgnoreCase);

        // Bound path-cardinality memory under attacker-controlled URIs.
        // Resolution is still attempted before this boundary is reached.
        private const int MaxPhysicalCacheEntries = 20000;
        /// <summary>
        /// These sentinel instances are shared and returned as is, and are never placed in the
        /// cache. The states say whether the URI was missing, the probe was deferred for lack of
        /// budget or permission, or the cache was full.
        /// </summary>
        private static readonly PhysicalResolution PhysicalUnavailable = new PhysicalResolution { Path = string.Empty, Size = 0L, State = "UNAVAILABLE_WITHOUT_URI" };
        private static readonly PhysicalResolution PhysicalLookupDeferred = new PhysicalResolution { Path = string.Empty, Size = 0L, State = "PHYSICAL_LOOKUP_DEFERRED_HIGH_LOAD" };
        private static readonly PhysicalResolution PhysicalCacheSaturated = new PhysicalResolution { Path = string.Empty, Size = 0L, State = "SKIPPED_HIGH_CARDINALITY_SAFETY" };
        /// <summary>
        /// Writes no byte-order mark. It is used to count detail-row bytes and as the test writer's
        /// encoding.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Matches common administrative, configuration and source-control path fragments anywhere
        /// in the stem.
        /// </summary>
        private static readonly Regex ProbePath = new Regex("(/wp-admin|/wp-includes|/xmlrpc\\.php|/\\.env|/\\.git|/phpmyadmin|/actuator|/vendor/phpunit|/cgi-bin)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches the listed crawler and tool names as substrings of the user agent.
        /// </summary>
        private static readonly Regex BotAgent = new Regex("(bot|crawler|spider|censys|scanner|sniffer|l9explore|masscan|zgrab|Go-http-client|curl|wget)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Tried in this order when a URL maps to a folder; the first one that exists is reported.
        /// </summary>
        private static readonly string[] DefaultDocuments = new string[] { "default.htm", "default.asp", "index.htm", "index.html", "iisstart.htm", "default.aspx", "index.aspx", "index.php", "default.php" };

        /// <summary>
        /// Holds one normalized virtual path (leading slash, no trailing slash except the root) and
        /// its expanded physical root.
        /// </summary>
        private sealed class SiteMapping
        {
            internal string VirtualPath;
            internal string PhysicalPath;
        }

        /// <summary>
        /// Shared by reference under several registry keys. Its mapping list is sorted longest
        /// virtual path first at registration.
        /// </summary>
        private sealed class SiteContext
        {
            internal string SiteName;
            internal string SiteId;
            internal List<SiteMapping> Mappings;
        }

        /// <summary>
        /// A Size of 0 means unknown. Path is empty unless a mapping produced a candidate.
        /// </summary>
        private sealed class PhysicalResolution
        {
            internal string Path;
            internal long Size;
            internal string State;
        }

        /// <summary>
        /// Throws on WriteLine(string) so the self-test can check that a failing writer turns
        /// detail off and is reported, not thrown.
        /// </summary>
        private sealed class RejectingDetailWriter : TextWriter
        {
            public override Encoding Encoding
            {
                get { return Utf8; }
            }

            public override void WriteLine(string value)
            {
                throw new IOException("SELF_TEST_DETAIL_WRITER_REJECTION");
            }
        }
    }
}
