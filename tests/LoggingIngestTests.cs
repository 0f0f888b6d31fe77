/*
 * Tests the logging ingest client through the SDK's DI wiring. One test runs an HttpListener on a
 * free loopback port as the gateway and checks paths, batch order and summed counts. The others
 * use ScriptedTransport, a queue of canned responses or exceptions, to drive retries, drops and
 * answer mapping without a network, and to check that invalid batches throw DravonixSdkException
 * without reaching the transport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Core.Transport;
using Dravonix.Sdk.Logging.DependencyInjection;
using Dravonix.Sdk.Logging.Models;
using Xunit;

namespace Dravonix.Sdk.Logging.Tests
{
    public class LoggingIngestTests
    {
        private static List<LogEntry> Records(params string?[] eventIds)
        {
            // Every entry gets a non-empty body built from its id, so only the event ids vary, and
            // a null or blank id passes through unchanged.
            return eventIds.Select(id => new LogEntry { EventId = id, Body = "body " + id }).ToList();
        }

        private static ILoggingIngestClient Client(IDravonixTransport transport)
        {
            return new ServiceCollection().AddDravonixLoggingSdk(transport).BuildServiceProvider().GetRequiredService<ILoggingIngestClient>();
        }

        [Fact]
        public async Task StandardWiringPostsBatchesToTheGateway()
        {
            // Binding port 0 lets the OS pick a free port, and the probe is stopped at once so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            var seen = new List<(string Path, string[] EventIds)>();
            var gateway = Task.Run(async () =>
            {
                // Exactly two requests are served, matching three records split at a batch size of
                // two: [a, b] then [c].
                for (var i = 0; i < 2; i++)
                {
                    var context = await listener.GetContextAsync();
                    using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
                    var ids = body.RootElement.GetProperty("records").EnumerateArray().Select(r => r.GetProperty("eventId").GetString()!).ToArray();
                    seen.Add((context.Request.Url!.AbsolutePath, ids));
                    // The first batch answers 1 accepted and 1 duplicate, the second 0 and 1, so
                    // the totals are 1 accepted and 2 duplicates.
                    var answer = Encoding.UTF8.GetBytes($"{{\"accepted\":{ids.Length - 1},\"duplicates\":1}}");
                    await context.Response.OutputStream.WriteAsync(answer);
                    context.Response.Close();
                }
            });

            var client = new ServiceCollection()
                .AddDravonixLoggingSdk(o => { o.BaseAddress = new Uri(address); o.TelemetryBatchSize = 2; })
                .BuildServiceProvider().GetRequiredService<ILoggingIngestClient>();
            var result = await client.IngestAsync(Records("a", "b", "c"));
            await gateway;

            Assert.Equal(new[] { "/v1/observability/ingest/logs", "/v1/observability/ingest/logs" }, seen.Select(s => s.Path));
            Assert.Equal(new[] { "a", "b", "c" }, seen.SelectMany(s => s.EventIds));
            Assert.Equal((3, 1, 2, 2, 0), (result.Submitted, result.Accepted, result.Duplicates, result.BatchesSent, result.Dropped));
        }

        [Fact]
        public async Task CallerTransportRetriesATransientFailureAndMapsTheAnswer()
        {
            // A 503 counts as transient, so the dispatcher retries and the second script supplies
            // the answer.
            var transport = new ScriptedTransport(
                () => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable),
                () => new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent("{\"accepted\":1,\"duplicates\":1,\"rejected\":[{\"eventId\":\"c\",\"reason\":\"EMPTY_BODY\",\"detail\":\"no body\"}]}")
                });

            var result = await Client(transport).IngestAsync(Records("a", "b", "c"));

            Assert.Equal(2, transport.Calls);
            // All three records fit in one batch, so there is one retry and one sent batch, and
            // the expected loss equals the single rejection.
            Assert.Equal((3, 1, 1, 1, 1, 0), (result.Submitted, result.Accepted, result.Duplicates, result.BatchesSent, result.Retries, result.Dropped));
            var rejection = Assert.Single(result.Rejected);
            Assert.Equal(("c", "EMPTY_BODY", "no body"), (rejection.EventId, rejection.Reason, rejection.Detail));
            Assert.Equal(1, result.CountedLoss);
        }

        [Fact]
        public async Task FailedBatchesAreDropped()
        {
            // Three failures cover the first attempt plus the default two retries, after which the
            // batch of two is dropped.
            var unreachable = new ScriptedTransport(Enumerable.Repeat<Func<HttpResponseMessage>>(() => throw new HttpRequestException("refused"), 3).ToArray());
            var result = await Client(unreachable).IngestAsync(Records("a", "b"));
            Assert.Equal((3, 2, 2, 0, 2), (unreachable.Calls, result.Retries, result.Dropped, result.BatchesSent, result.CountedLoss));

            // A 400 is not transient, so the batch is dropped after one call without retrying.
            var badRequest = new ScriptedTransport(() => new HttpResponseMessage(HttpStatusCode.BadRequest));
            result = await Client(badRequest).IngestAsync(Records("a", "b"));
            Assert.Equal((1, 0, 2), (badRequest.Calls, result.Retries, result.Dropped));
        }

        [Fact]
        public async Task InvalidBatchesThrowBeforeSending()
        {
            var transport = new ScriptedTransport();
            var client = Client(transport);
            var spoofed = Records("a", " ");
            // The key differs from the reserved tenant key only in case, and although the second
            // id is blank too, the expected code is TENANT_MISMATCH.
            spoofed[0].Resource = new Dictionary<string, object?> { ["Tenant.Id"] = "other" };

            Assert.Equal("TENANT_MISMATCH", (await Assert.ThrowsAsync<DravonixSdkException>(() => client.IngestAsync(spoofed))).Code);
            Assert.Equal("INVALID_REQUEST", (await Assert.ThrowsAsync<DravonixSdkException>(() => client.IngestAsync(Records("a", " ")))).Code);
            Assert.Equal("INVALID_REQUEST", (await Assert.ThrowsAsync<DravonixSdkException>(() => client.IngestAsync(new List<LogEntry> { null! }))).Code);
            // The transport holds no answers, so any call would have thrown, and zero calls shows
            // validation ran before sending.
            Assert.Equal(0, transport.Calls);
        }

        private sealed class ScriptedTransport : IDravonixTransport
        {
            private readonly Queue<Func<HttpResponseMessage>> _answers;

            public ScriptedTransport(params Func<HttpResponseMessage>[] answers)
            {
                _answers = new Queue<Func<HttpResponseMessage>>(answers);
            }

            public int Calls { get; private set; }

            public Task<HttpResponseMessage> PostAsync(string path, HttpContent content, CancellationToken cancellationToken)
            {
                Calls++;
                // Dequeue throws once the script runs out, so an extra call fails the test, and a
                // factory may throw to simulate a network failure.
                return Task.FromResult(_answers.Dequeue()());
            }
        }
    }
}
