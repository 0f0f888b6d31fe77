/*
 * Registers a logging ingest client over a shared batch dispatcher, either on top of the SDK core
 * registration or around a caller-supplied transport. Both entry points end in AddClients, whose
 * factories resolve options and the dispatcher only when the client is first requested. The client
 * is a singleton reachable by its concrete type and its interface.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Dravonix.Sdk.Core;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Ingest;
using Dravonix.Sdk.Core.Transport;

namespace Dravonix.Sdk.Logging.DependencyInjection
{
    /// <summary>Injection-first DI entry point for the Logging module: registers the SDK core plus the logging ingest client.</summary>
    public static class DravonixLoggingSdkServiceCollectionExtensions
    {
        /// <summary>The standard wiring over the SDK core.</summary>
        public static IServiceCollection AddDravonixLoggingSdk(this IServiceCollection services, Action<DravonixSdkOptions> configure)
        {
            System.ArgumentNullException.ThrowIfNull(services);
            System.ArgumentNullException.ThrowIfNull(configure);
            services.AddDravonixSdkCore(configure);
            AddClients(services);
            return services;
        }

        /// <summary>Advanced entry point: same shape with a caller-provided transport.</summary>
        public static IServiceCollection AddDravonixLoggingSdk(this IServiceCollection services, IDravonixTransport transport)
        {
            System.ArgumentNullException.ThrowIfNull(services);
            System.ArgumentNullException.ThrowIfNull(transport);
            // With a custom transport, options come from a default instance, wrapped in IOptions
            // so the dispatcher and AddClients read them the same way.
            services.AddSingleton(new DravonixSdkOptions());
            services.AddSingleton<IOptions<DravonixSdkOptions>>(sp => Options.Create(sp.GetRequiredService<DravonixSdkOptions>()));
            // RemoveAll makes the supplied transport replace any earlier one, while the TryAdd
            // calls below keep a logger or dispatcher the caller already registered.
            services.RemoveAll<IDravonixTransport>();
            services.AddSingleton(transport);
            services.TryAddSingleton<ILogger<TelemetryBatchDispatcher>>(NullLogger<TelemetryBatchDispatcher>.Instance);
            services.TryAddSingleton(sp => new TelemetryBatchDispatcher(
                sp.GetRequiredService<IDravonixTransport>(),
                sp.GetRequiredService<IOptions<DravonixSdkOptions>>().Value,
                sp.GetRequiredService<ILogger<TelemetryBatchDispatcher>>()));
            AddClients(services);
            return services;
        }

        private static void AddClients(IServiceCollection services)
        {
            services.TryAddSingleton(sp =>
            {
                var options = sp.GetRequiredService<IOptions<DravonixSdkOptions>>().Value;
                // Math.Max keeps the constructor's positive-size check from throwing: a
                // TelemetryBatchSize of 0 or -5 becomes batches of one record.
                return new LoggingIngestClient(sp.GetRequiredService<TelemetryBatchDispatcher>(), Math.Max(1, options.TelemetryBatchSize));
            });
            // Forwarding to the concrete registration makes both service types return the same
            // instance.
            services.TryAddSingleton<ILoggingIngestClient>(sp => sp.GetRequiredService<LoggingIngestClient>());
        }
    }
}
