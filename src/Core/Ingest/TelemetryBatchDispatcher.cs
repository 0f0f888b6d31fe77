using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Transport;

namespace Dravonix.Sdk.Core.Ingest
{
    /// <summary>One record the gateway rejected, and why.</summary>
    public sealed class SdkRejection
    {
        /// <summary>The rejected record's event id.</summary>
        public string EventId { get; set; } = string.Empty;
        /// <summary>The gateway's reason code.</summary>
        public string Reason { get; set; } = string.Empty;
        /// <summary>Optional detail.</summary>
        public string? Detail { get; set; }
    }

    /// <summary>Tenancy comes from the caller's claims, never from the records themselves.</summary>
    public static class DravonixIngestTenancy
    {
        private static readonly string[] ReservedKeys = { "tenant.id", "dravonix.tenant.id" };

        /// <summary>The first resource key reserved for claim-derived tenancy (ignoring case), or null.</summary>
        public static string? FindReservedKey(IReadOnlyDictionary<string, object?>? resource)
        {
            return resource?.Keys.FirstOrDefault(key => ReservedKeys.Contains(key, StringComparer.OrdinalIgnoreCase));
        }
    }

    /// <summary>The outcome of one dispatch, summed over its batches.</summary>
    public sealed class TelemetryDispatchResult
    {
        /// <summary>Records given to the dispatcher.</summary>
        public int Submitted { get; internal set; }
        /// <summary>Records the gateway accepted.</summary>
        public int Accepted { get; internal set; }
        /// <summary>Records of batches that got no 2xx answer.</summary>
        public int Dropped { get; internal set; }
        /// <summary>Records the gateway had accepted before.</summary>
        public int Duplicates { get; internal set; }
        /// <summary>Batches that got a 2xx answer.</summary>
        public int BatchesSent { get; internal set; }
        /// <summary>Retries after transient failures.</summary>
        public int Retries { get; internal set; }
        /// <summary>Records the gateway rejected.</summary>
        public List<SdkRejection> Rejected { get; } = new();
    }

    /// <summary>Posts records to the gateway in batches, retrying transient failures.</summary>
    public sealed class TelemetryBatchDispatcher
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        private readonly IDravonixTransport _transport;
        private readonly DravonixSdkOptions _options;
        private readonly ILogger<TelemetryBatchDispatcher> _logger;

        /// <summary>Creates the dispatcher over a transport.</summary>
        public TelemetryBatchDispatcher(IDravonixTransport transport, DravonixSdkOptions options, ILogger<TelemetryBatchDispatcher> logger)
        {
            _transport = transport;
            _options = options;
            _logger = logger;
        }

        /// <summary>Sends the records, in order, as batches of at most <paramref name="maxBatchSize"/> to <paramref name="path"/>.</summary>
        public async Task<TelemetryDispatchResult> DispatchAsync(string path, IReadOnlyList<object> records, int maxBatchSize, CancellationToken cancellationToken)
        {
            var result = new TelemetryDispatchResult { Submitted = records.Count };
            foreach (var batch in records.Chunk(maxBatchSize))
            {
                var answer = await SendAsync(path, batch, result, cancellationToken).ConfigureAwait(false);
                if (answer is null)
                {
                    result.Dropped += batch.Length;
                    continue;
                }
                result.BatchesSent++;
                result.Accepted += answer.Accepted;
                result.Duplicates += answer.Duplicates;
                result.Rejected.AddRange(answer.Rejected ?? new List<SdkRejection>());
            }
            return result;
        }

        /// <summary>The gateway's answer to a batch, or null once the batch is dropped.</summary>
        private async Task<BatchAnswer?> SendAsync(string path, object[] batch, TelemetryDispatchResult result, CancellationToken cancellationToken)
        {
            for (var attempt = 0; ; attempt++)
            {
                string failure;
                bool transient;
                try
                {
                    using var response = await _transport.PostAsync(path, JsonContent.Create(new { records = batch }, options: Json), cancellationToken)
                        .ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadFromJsonAsync<BatchAnswer>(Json, cancellationToken).ConfigureAwait(false) ?? new BatchAnswer();
                    }
                    failure = $"status {(int)response.StatusCode}";
                    transient = response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500;
                }
                catch (HttpRequestException ex)
                {
                    failure = ex.Message;
                    transient = true;
                }
                if (!transient || attempt >= _options.MaxRetries)
                {
                    _logger.LogWarning("Dropped a batch of {Count} records for {Path} after {Attempts} attempts: {Failure}", batch.Length, path, attempt + 1, failure);
                    return null;
                }
                result.Retries++;
            }
        }

        private sealed class BatchAnswer
        {
            public int Accepted { get; set; }
            public int Duplicates { get; set; }
            public List<SdkRejection>? Rejected { get; set; }
        }
    }
}
