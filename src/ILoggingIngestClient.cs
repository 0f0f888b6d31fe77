using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dravonix.Sdk.Logging.Models;

namespace Dravonix.Sdk.Logging
{
    /// <summary>Logging ingest writer: log records on the fixed v1/observability/ingest/logs path.</summary>
    public interface ILoggingIngestClient
    {
        /// <summary>
        /// LoggingIngestClient throws before sending if any record is null, lacks an event id or
        /// carries a reserved tenancy key.
        /// </summary>
        Task<LogIngestResult> IngestAsync(IReadOnlyList<LogEntry> records, CancellationToken cancellationToken = default);
    }
}
