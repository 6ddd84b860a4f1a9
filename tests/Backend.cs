using System.Net;
using System.Text;
using System.Text.Json;

namespace BrareRix.Tests;

/// <summary>
/// The test's own backend behind the real FirebaseCallableClient: it answers each callable function
/// by name, an error with HTTP 400 as the backend does, and fails like an unreachable server for a
/// function that has no answer.
/// </summary>
internal sealed class Backend : HttpMessageHandler
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public Dictionary<string, object> Answers { get; } = new();

    public List<(string Function, JsonElement Data)> Calls { get; } = new();

    public static object Result(object? result) => new { result };

    public static object Error(string status, string message) => new { error = new { status, message } };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var function = request.RequestUri!.Segments[^1];
        using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
        lock (Calls)
        {
            Calls.Add((function, body.RootElement.GetProperty("data").Clone()));
        }

        if (!Answers.TryGetValue(function, out var answer))
        {
            throw new HttpRequestException("No connection could be made to the backend.");
        }

        var json = JsonSerializer.Serialize(answer, JsonOptions);
        return new HttpResponseMessage(json.StartsWith("{\"error\"") ? HttpStatusCode.BadRequest : HttpStatusCode.OK)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
    }
}
