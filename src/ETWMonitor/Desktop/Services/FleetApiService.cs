using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using ETWMonitor.Services;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// Calls the cloud API for the Fleet pages over the "ETDuckyAPI" client. Every call carries the
/// signed-in user's bearer token; the Org* calls also name the active organization in
/// X-Clerk-Org-Id. Any failure, from the server, the network or the JSON, surfaces as a
/// <see cref="FleetApiException"/>, the one exception the pages catch.
/// </summary>
public class FleetApiService
{
    private const string OrgHeader = "X-Clerk-Org-Id";

    /// <summary>
    /// Web defaults: names match case-insensitively, so the pages' PascalCase DTOs read the
    /// server's camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpFactory;
    private readonly AuthenticationService _auth;
    private readonly OrgSelectionService _orgService;

    public FleetApiService(IHttpClientFactory httpFactory, AuthenticationService auth, OrgSelectionService orgService)
    {
        _httpFactory = httpFactory;
        _auth = auth;
        _orgService = orgService;
    }

    public bool IsAuthenticated => _auth.IsAuthenticated;
    public bool HasOrgContext => _orgService.HasActiveOrg;

    /// <summary>
    /// The API server's root address, without "/api", or null when the client has none.
    /// </summary>
    public string? BaseUrl => _httpFactory.CreateClient("ETDuckyAPI").BaseAddress?.GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// The bearer token itself, for callers that make their own requests (downloads, the remote
    /// screen); refreshed first when it is about to expire.
    /// </summary>
    public Task<string?> GetRawBearerToken() => _auth.GetFreshTokenAsync();

    public async Task<T?> GetAsync<T>(string path, CancellationToken ct = default)
        => await SendJsonAsync<T>(HttpMethod.Get, path, null, withOrg: false, ct);

    public async Task<T?> OrgGetAsync<T>(string path, CancellationToken ct = default)
        => await SendJsonAsync<T>(HttpMethod.Get, path, null, withOrg: true, ct);

    public async Task<T?> OrgPostAsync<T>(string path, object? body, CancellationToken ct = default)
        => await SendJsonAsync<T>(HttpMethod.Post, path, body, withOrg: true, ct);

    public async Task OrgPostAsync(string path, object? body, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, path, body, withOrg: true, HttpCompletionOption.ResponseContentRead, ct);
    }

    public async Task<T?> OrgPatchAsync<T>(string path, object? body, CancellationToken ct = default)
        => await SendJsonAsync<T>(HttpMethod.Patch, path, body, withOrg: true, ct);

    public async Task OrgDeleteAsync(string path, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Delete, path, null, withOrg: true, HttpCompletionOption.ResponseContentRead, ct);
    }

    /// <summary>
    /// Reads a server-sent event stream: one (event name, data) pair per frame. A frame without an
    /// "event:" line is named "message"; several "data:" lines are joined with newlines. The
    /// stream ends when the server closes it; cancelling throws OperationCanceledException.
    /// </summary>
    public async IAsyncEnumerable<(string EventType, string Data)> OrgGetStreamAsync(string path, [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null, withOrg: true, HttpCompletionOption.ResponseHeadersRead, ct);
        using var reader = new StreamReader(await Wrap(() => response.Content.ReadAsStreamAsync(ct), ct));

        var eventType = "message";
        var data = new StringBuilder();
        var hasData = false;
        while (await Wrap(() => reader.ReadLineAsync(ct).AsTask(), ct) is { } line)
        {
            if (line.Length == 0)
            {
                // A blank line ends the frame; one that carried no data is dropped.
                if (hasData)
                    yield return (eventType, data.ToString());
                eventType = "message";
                data.Clear();
                hasData = false;
                continue;
            }
            if (line.StartsWith(':'))
                continue;

            var colon = line.IndexOf(':');
            var field = colon < 0 ? line : line[..colon];
            var value = colon < 0 ? "" : line[(colon + 1)..];
            if (value.StartsWith(' '))
                value = value[1..];

            if (field == "event")
                eventType = value;
            else if (field == "data")
            {
                if (hasData) data.Append('\n');
                data.Append(value);
                hasData = true;
            }
        }
    }

    // ── Private ───────────────────────────────────────────────────────

    private async Task<T?> SendJsonAsync<T>(HttpMethod method, string path, object? body, bool withOrg, CancellationToken ct)
    {
        using var response = await SendAsync(method, path, body, withOrg, HttpCompletionOption.ResponseContentRead, ct);
        var text = await Wrap(() => response.Content.ReadAsStringAsync(ct), ct);
        // An empty body (e.g. 204) reads as the default of T.
        if (string.IsNullOrWhiteSpace(text))
            return default;
        try
        {
            return JsonSerializer.Deserialize<T>(text, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new FleetApiException($"Unexpected response from {path}: {ex.Message}", (int)response.StatusCode, ex);
        }
    }

    /// <summary>
    /// Sends one request and returns its successful response; a non-success status throws with
    /// the server's message.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, bool withOrg, HttpCompletionOption completion, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        var token = await _auth.GetFreshTokenAsync();
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (withOrg && _orgService.ActiveOrg is { } org)
            request.Headers.Add(OrgHeader, org.Id);
        if (body != null)
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);

        var client = _httpFactory.CreateClient("ETDuckyAPI");
        var response = await Wrap(() => client.SendAsync(request, completion, ct), ct);
        if (response.IsSuccessStatusCode)
            return response;

        using (response)
        {
            var text = await Wrap(() => response.Content.ReadAsStringAsync(ct), ct);
            throw new FleetApiException(ErrorMessage(response, text), (int)response.StatusCode);
        }
    }

    /// <summary>
    /// The server's own words where it gave them: a JSON "message", "error", "detail" or "title",
    /// else the plain body, else the status line.
    /// </summary>
    private static string ErrorMessage(HttpResponseMessage response, string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var name in new[] { "message", "error", "detail", "title" })
                    if (doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } message)
                        return message;
        }
        catch (JsonException) { }

        return string.IsNullOrWhiteSpace(body)
            ? $"Request failed: {(int)response.StatusCode} {response.ReasonPhrase}"
            : body.Trim();
    }

    /// <summary>
    /// Network errors, time-outs and a client that cannot send become FleetApiException; a
    /// cancellation the caller asked for stays an OperationCanceledException.
    /// </summary>
    private static async Task<T> Wrap<T>(Func<Task<T>> action, CancellationToken ct)
    {
        try
        {
            return await action();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is not FleetApiException)
        {
            throw new FleetApiException(ex is TaskCanceledException ? "The request timed out." : $"Could not reach the server: {ex.Message}", null, ex);
        }
    }
}

/// <summary>
/// A failed Fleet API call. Message is shown to the user as it is; StatusCode is the HTTP status,
/// or null when no response came.
/// </summary>
public class FleetApiException : Exception
{
    public int? StatusCode { get; }

    public FleetApiException(string message, int? statusCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }
}
