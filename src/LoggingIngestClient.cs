using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Core.Ingest;
using Dravonix.Sdk.Logging.Models;

namespace Dravonix.Sdk.Logging
{
    /// <summary>
    /// The logging ingest writer: submits a batch of log records on the fixed v1/observability/ingest/logs path through the shared
    /// batch dispatcher, mapping every record's outcome back to the caller and chunking batches to the configured batch size.
    /// </summary>
    public sealed class LoggingIngestClient : ILoggingIngestClient
    {
        // HTTP POST path, relative to the gateway base address the SDK is configured with.
        private const string LogsPath = "v1/observability/ingest/logs";

        private readonly TelemetryBatchDispatcher _dispatcher;
        private readonly int _maxBatchSize;

        /// <summary>Creates a client over the shared dispatcher; requires a positive batch size (the max records sent in one request).</summary>
        public LoggingIngestClient(TelemetryBatchDispatcher dispatcher, int maxBatchSize)
        {
            _dispatcher = dispatcher ?? throw new System.ArgumentNullException(nameof(dispatcher));
            if (maxBatchSize <= 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(maxBatchSize), "Batch size must be positive.");
            }
            _maxBatchSize = maxBatchSize;
        }

        /// <inheritdoc />
        public async Task<LogIngestResult> IngestAsync(
            IReadOnlyList<LogEntry> records,
            CancellationToken cancellationToken = default)
        {
            System.ArgumentNullException.ThrowIfNull(records);
            // Runs before the event id check, so a batch with both faults fails with
            // TENANT_MISMATCH. Both checks throw before anything is sent, so no part of an invalid
            // batch reaches the gateway.
            ValidateNoSpoofedTenancy(records); // eager, local, whole-batch rejection
            ValidateEventIds(records);         // an event id is the idempotency key — every record must carry one
            // Records are copied into a new object list for the shared dispatcher. _maxBatchSize
            // is the per-request chunk size, never below 1 because of the constructor check.
            var result = await _dispatcher.DispatchAsync(LogsPath, records.Cast<object>().ToList(), _maxBatchSize, cancellationToken)
                .ConfigureAwait(false);
            return new LogIngestResult
            {
                Submitted = result.Submitted, Accepted = result.Accepted, Dropped = result.Dropped, Duplicates = result.Duplicates,
                BatchesSent = result.BatchesSent, Retries = result.Retries,
                Rejected = result.Rejected
                    .Select(r => new SdkRejection { EventId = r.EventId, Reason = r.Reason, Detail = r.Detail }).ToList()
            };
        }

        private static void ValidateNoSpoofedTenancy(IReadOnlyList<LogEntry> records)
        {
            foreach (var record in records)
            {
                // Null entries are skipped here and left to ValidateEventIds, which rejects them
                // as INVALID_REQUEST.
                if (record is null)
                {
                    continue;
                }
                // The first reserved key found in Resource rejects the whole batch.
                var reserved = DravonixIngestTenancy.FindReservedKey(record.Resource);
                if (reserved is not null)
                {
                    throw new DravonixSdkException(
                        "TENANT_MISMATCH",
                        $"Resource attribute '{reserved}' is reserved for claim-derived tenancy and cannot be caller-supplied.");
                }
            }
        }

        private static void ValidateEventIds(IReadOnlyList<LogEntry> records)
        {
            // Whitespace-only ids count as missing. One bad record rejects the whole batch.
            if (records.Any(r => r is null || string.IsNullOrWhiteSpace(r.EventId)))
            {
                throw new DravonixSdkException("INVALID_REQUEST", "Every log record requires a client-supplied eventId (idempotency key).");
            }
        }
    }
}
