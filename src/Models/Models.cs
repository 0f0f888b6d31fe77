using System;
using System.Collections.Generic;
using Dravonix.Sdk.Core.Ingest;

namespace Dravonix.Sdk.Logging.Models
{
    /// <summary>One log record for ingest.</summary>
    public sealed class LogEntry
    {
        /// <summary>The client-supplied event id — the idempotency key. Required.</summary>
        public string? EventId { get; set; }
        /// <summary>The monotonic sequence number.</summary>
        public long? SequenceNumber { get; set; }
        /// <summary>UTC occurrence time.</summary>
        public DateTime? Timestamp { get; set; }
        /// <summary>The severity text (e.g. "INFO", "ERROR").</summary>
        public string? SeverityText { get; set; }
        /// <summary>The numeric severity.</summary>
        public int? SeverityNumber { get; set; }
        /// <summary>The log body/message.</summary>
        public string? Body { get; set; }
        /// <summary>Optional attributes.</summary>
        public Dictionary<string, object?>? Attributes { get; set; }
        /// <summary>Optional resource attributes. Reserved tenancy keys supplied by the caller reject the batch.</summary>
        public Dictionary<string, object?>? Resource { get; set; }
    }

    /// <summary>The caller-visible outcome of a logging ingest.</summary>
    public sealed class LogIngestResult
    {
        /// <summary>
        /// Counts come from the dispatcher result. Internal setters let callers read them but not
        /// change them.
        /// </summary>
        public int Submitted { get; internal set; }
        public int Accepted { get; internal set; }
        public int Dropped { get; internal set; }
        /// <summary>
        /// Duplicates are not part of CountedLoss. With Dropped 3 and 2 rejections, CountedLoss is
        /// 5 whatever Duplicates is.
        /// </summary>
        public int Duplicates { get; internal set; }
        public int BatchesSent { get; internal set; }
        public int Retries { get; internal set; }
        /// <summary>Rejected records: never reported as a success.</summary>
        public IReadOnlyList<SdkRejection> Rejected { get; internal set; } = Array.Empty<SdkRejection>();
        /// <summary>All counted loss: dropped + rejected.</summary>
        public int CountedLoss => Dropped + Rejected.Count;
    }
}
