using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dravonix.Sdk.Core.Configuration;

namespace Dravonix.Sdk.Core.Transport
{
    /// <summary>Sends SDK requests to the gateway.</summary>
    public interface IDravonixTransport
    {
        /// <summary>Posts the content to a path relative to the gateway base address.</summary>
        Task<HttpResponseMessage> PostAsync(string path, HttpContent content, CancellationToken cancellationToken);
    }

    /// <summary>The standard transport: an HttpClient on the configured base address.</summary>
    public sealed class HttpDravonixTransport : IDravonixTransport
    {
        private readonly HttpClient _client;

        /// <summary>Creates the transport for <see cref="DravonixSdkOptions.BaseAddress"/>.</summary>
        public HttpDravonixTransport(DravonixSdkOptions options)
        {
            _client = new HttpClient { BaseAddress = options.BaseAddress };
        }

        /// <inheritdoc />
        public Task<HttpResponseMessage> PostAsync(string path, HttpContent content, CancellationToken cancellationToken)
        {
            return _client.PostAsync(path, content, cancellationToken);
        }
    }
}
