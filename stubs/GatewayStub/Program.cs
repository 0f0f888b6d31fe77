// Stand-in for the ingest gateway, which can't be had here. For as long as it runs it keeps the event ids it has
// accepted: a repeated one counts as a duplicate, a record with no body is rejected, every other record is accepted
// and printed as one line.
using System.Collections.Concurrent;

var acceptedIds = new ConcurrentDictionary<string, bool>();
var app = WebApplication.Create(args);
app.MapPost("/v1/observability/ingest/logs", (IngestRequest request) =>
{
    int accepted = 0, duplicates = 0;
    var rejected = new List<object>();
    foreach (var record in request.Records)
    {
        if (string.IsNullOrEmpty(record.Body))
        {
            rejected.Add(new { record.EventId, Reason = "EMPTY_BODY", Detail = "the record has no body" });
        }
        else if (acceptedIds.TryAdd(record.EventId ?? string.Empty, true))
        {
            accepted++;
            Console.WriteLine($"{record.EventId} {record.SeverityText} {record.Body}");
        }
        else
        {
            duplicates++;
        }
    }
    return new { accepted, duplicates, rejected };
});
app.Run();

/// <summary>A log record as the dispatcher sends it; other fields are not read.</summary>
record LogRecord(string? EventId, string? SeverityText, string? Body);

/// <summary>The dispatcher's batch.</summary>
record IngestRequest(List<LogRecord> Records);
