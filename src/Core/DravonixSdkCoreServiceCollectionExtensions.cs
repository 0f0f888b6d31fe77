using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Ingest;
using Dravonix.Sdk.Core.Transport;

namespace Dravonix.Sdk.Core
{
    /// <summary>DI entry point for the SDK core that the modules build on.</summary>
    public static class DravonixSdkCoreServiceCollectionExtensions
    {
        /// <summary>Registers the options, the HTTP transport and the batch dispatcher; earlier registrations are kept.</summary>
        public static IServiceCollection AddDravonixSdkCore(this IServiceCollection services, Action<DravonixSdkOptions> configure)
        {
            services.Configure(configure);
            services.TryAddSingleton(sp => sp.GetRequiredService<IOptions<DravonixSdkOptions>>().Value);
            services.TryAddSingleton<IDravonixTransport, HttpDravonixTransport>();
            services.TryAddSingleton<ILogger<TelemetryBatchDispatcher>>(NullLogger<TelemetryBatchDispatcher>.Instance);
            services.TryAddSingleton<TelemetryBatchDispatcher>();
            return services;
        }
    }
}
