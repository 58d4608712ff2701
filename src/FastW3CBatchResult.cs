/*
 * Plain data holders for a batch of web-server log results: per-site, per-file and per-client
 * counters, a list of recent request records, and batch-wide counters and keyed tallies gathered
 * in FastW3CBatchResult. The types have no behaviour beyond FastW3CBatchResult's constructor,
 * which gives every collection and string an initial empty value. Collections have private
 * setters, so callers fill the lists and dictionaries through the instances the constructor
 * created.
 */
using System;
using System.Collections.Generic;

namespace CynoVan.IISMonitor
{
    /// <summary>
    /// Counters for one site. Every counter is a settable long starting at zero, so callers
    /// accumulate into them directly.
    /// </summary>
    public sealed class FastW3CSiteDelta
    {
        public string SiteName { get; set; }
        public long Requests { get; set; }
        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }
        public long BytesSentLoggedRequests { get; set; }
        public long BytesReceivedLoggedRequests { get; set; }
        public long Errors4xx { get; set; }
        public long Errors5xx { get; set; }
        /// <summary>
        /// Pairs with TimedRequests, so a mean time per request can be formed from the two; for
        /// example 900 over 3 gives 300 ms.
        /// </summary>
        public long TotalTimeMs { get; set; }
        public long TimedRequests { get; set; }
        public long MaxTimeMs { get; set; }
        /// <summary>
        /// Throughput values are doubles, unlike the long counters around them.
        /// </summary>
        public double LastRequestMbps { get; set; }
        public double MaxSingleRequestMbps { get; set; }
        public DateTime LastAccess { get; set; }
    }

    /// <summary>
    /// Counters and last-seen values for one requested path on one site.
    /// </summary>
    public sealed class FastW3CFileDelta
    {
        public string SiteName { get; set; }
        public string UriStem { get; set; }
        public string PhysicalFile { get; set; }
        public long PhysicalFileSizeBytes { get; set; }
        public long Requests { get; set; }
        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }
        /// <summary>
        /// The transfer kinds below each keep a request count, and most also keep a byte total,
        /// separate from the overall Requests and byte totals.
        /// </summary>
        public long DownloadRequests { get; set; }
        public long DownloadBytesSent { get; set; }
        public long UploadRequests { get; set; }
        public long UploadBytesReceived { get; set; }
        public long SubmissionRequests { get; set; }
        public long SubmissionBytesReceived { get; set; }
        public long MetadataRequests { get; set; }
        public long ActionRequests { get; set; }
        public long CacheValidationRequests { get; set; }
        public long OtherRequests { get; set; }
        public long Errors { get; set; }
        public long BytesSentLoggedRequests { get; set; }
        public long BytesReceivedLoggedRequests { get; set; }
        public long TotalTimeMs { get; set; }
        public long TimedRequests { get; set; }
        public long MaxTimeMs { get; set; }
        public double LastRequestMbps { get; set; }
        public double MaxSingleRequestMbps { get; set; }
        public string LastStatus { get; set; }
        public string LastClient { get; set; }
        public string LastCountry { get; set; }
        public string LastMethod { get; set; }
        public string LastTransferSemantic { get; set; }
        public DateTime LastAccess { get; set; }
        public string LastDownloadStatus { get; set; }
        /// <summary>
        /// Nullable, so an unset time stays null rather than taking DateTime's default value.
        /// </summary>
        public DateTime? LastDownloadAccess { get; set; }
        public string LastUploadStatus { get; set; }
        public DateTime? LastUploadAccess { get; set; }
    }

    /// <summary>
    /// Totals for one client address, with the last path and time seen for it.
    /// </summary>
    public sealed class FastW3CClientDelta
    {
        public string ClientIP { get; set; }
        public string Country { get; set; }
        public long Requests { get; set; }
        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }
        public long Errors { get; set; }
        public string LastUri { get; set; }
        public DateTime LastAccess { get; set; }
    }

    /// <summary>
    /// One recorded request; its nullable numbers let an absent value stay null instead of reading
    /// as zero.
    /// </summary>
    public sealed class FastW3CRecentRequest
    {
        public DateTime Time { get; set; }
        public string Site { get; set; }
        public string Method { get; set; }
        public string Uri { get; set; }
        public string Status { get; set; }
        public string Client { get; set; }
        public string Country { get; set; }
        public long? Bytes { get; set; }
        public long? BytesReceived { get; set; }
        public string TransferSemantic { get; set; }
        public long? TimeMs { get; set; }
        public double? Mbps { get; set; }
        public string DataQuality { get; set; }
    }

    public sealed class FastW3CBatchResult
    {
        /// <summary>
        /// Starts every collection and string empty rather than null, so readers can enumerate or
        /// concatenate without null checks.
        /// </summary>
        public FastW3CBatchResult()
        {
            // An empty array, so Fields.Length is 0 rather than throwing.
            Fields = new string[0];
            CsvWriteErrorMessage = string.Empty;
            Sites = new List<FastW3CSiteDelta>();
            Files = new List<FastW3CFileDelta>();
            Clients = new List<FastW3CClientDelta>();
            // Case-insensitive keys, so "get" and "GET" add to one entry instead of two.
            Statuses = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            StatusSites = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Methods = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            UserAgents = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Classifications = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            RecentRequests = new List<FastW3CRecentRequest>();
        }

        public string[] Fields { get; set; }
        public long DataLinesSeen { get; set; }
        public long Accepted { get; set; }
        public long RecordsBeforeStart { get; set; }
        public long LinesWithoutFields { get; set; }
        public long FieldMismatchLines { get; set; }
        public long TimestampParseErrors { get; set; }
        public long LoggedBytesSent { get; set; }
        public long LoggedBytesReceived { get; set; }
        public long BytesSentLoggedRequests { get; set; }
        public long BytesReceivedLoggedRequests { get; set; }
        public long TimedRequests { get; set; }
        /// <summary>
        /// Batch-wide status class counters, kept apart from the per-site Errors4xx and Errors5xx.
        /// </summary>
        public long Http4xx { get; set; }
        public long Http5xx { get; set; }
        public long CsvBytesWritten { get; set; }
        public long CsvRowsWritten { get; set; }
        public long CsvRowsSampledOut { get; set; }
        public long CsvRowsDropped { get; set; }
        /// <summary>
        /// Set together with CsvWriteErrorMessage, which starts as an empty string rather than
        /// null.
        /// </summary>
        public bool CsvLimitHit { get; set; }
        public bool CsvWriteError { get; set; }
        public string CsvWriteErrorMessage { get; set; }
        /// <summary>
        /// An int that defaults to 0 when never set.
        /// </summary>
        public int DetailSampleEvery { get; set; }
        /// <summary>
        /// Null until a value is set, distinct from any real time.
        /// </summary>
        public DateTime? LastRecordUtc { get; set; }
        public List<FastW3CSiteDelta> Sites { get; private set; }
        public List<FastW3CFileDelta> Files { get; private set; }
        public List<FastW3CClientDelta> Clients { get; private set; }
        public Dictionary<string, long> Statuses { get; private set; }
        public Dictionary<string, long> StatusSites { get; private set; }
        public Dictionary<string, long> Methods { get; private set; }
        public Dictionary<string, long> UserAgents { get; private set; }
        public Dictionary<string, long> Classifications { get; private set; }
        public List<FastW3CRecentRequest> RecentRequests { get; private set; }
    }
}
