// Reads "EVENTID SEVERITY BODY..." lines from standard input and sends them in one IngestAsync call to the gateway
// at args[0].
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Logging;
using Dravonix.Sdk.Logging.DependencyInjection;
using Dravonix.Sdk.Logging.Models;
using Microsoft.Extensions.DependencyInjection;

var client = new ServiceCollection().AddDravonixLoggingSdk(o => o.BaseAddress = new Uri(args[0]))
    .BuildServiceProvider().GetRequiredService<ILoggingIngestClient>();
var records = new List<LogEntry>();
while (Console.ReadLine() is { } line)
{
    // Splitting into at most three parts keeps the spaces inside the body: "e1 WARN disk nearly
    // full" gives "e1", "WARN" and "disk nearly full".
    var parts = line.Split(' ', 3);
    // Shorter lines leave severity or body null rather than failing, and each record gets its read
    // time in UTC.
    records.Add(new LogEntry { EventId = parts[0], SeverityText = parts.ElementAtOrDefault(1), Body = parts.ElementAtOrDefault(2), Timestamp = DateTime.UtcNow });
}
try
{
    var result = await client.IngestAsync(records);
    Console.WriteLine($"submitted {result.Submitted}, accepted {result.Accepted}, duplicates {result.Duplicates}, dropped {result.Dropped}, batches {result.BatchesSent}, retries {result.Retries}");
    foreach (var rejection in result.Rejected)
    {
        Console.WriteLine($"rejected {rejection.EventId}: {rejection.Reason} {rejection.Detail}");
    }
}
catch (DravonixSdkException ex)
{
    // Records the SDK refuses before sending, such as one with a blank event id, end up here with
    // a code like INVALID_REQUEST.
    Console.WriteLine($"{ex.Code}: {ex.Message}");
}
