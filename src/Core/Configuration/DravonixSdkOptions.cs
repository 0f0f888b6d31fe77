using System;

namespace Dravonix.Sdk.Core.Configuration
{
    /// <summary>Settings shared by the SDK core and its modules.</summary>
    public sealed class DravonixSdkOptions
    {
        /// <summary>The ingest gateway's base address; module paths are relative to it.</summary>
        public Uri? BaseAddress { get; set; }
        /// <summary>The most records sent in one telemetry request.</summary>
        public int TelemetryBatchSize { get; set; } = 100;
        /// <summary>How often the dispatcher retries a batch after a transient failure.</summary>
        public int MaxRetries { get; set; } = 2;
    }
}
