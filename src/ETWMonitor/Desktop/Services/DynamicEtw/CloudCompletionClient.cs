using System.Text.Json;
using ETDucky.Core.Dynamic;
using ETWMonitor.Services;
using Microsoft.Extensions.Logging;

namespace EtwMonitor.Desktop.Services.DynamicEtw;

/// <summary>
/// The AI completion client of the dynamic-ETW services: the system and user prompts go as one
/// prompt to the cloud's chat (signed in), within the request's timeout.
/// </summary>
public sealed class CloudCompletionClient : IAiCompletionClient
{
    private readonly CloudAnalysisClient _cloud;
    private readonly ILogger<CloudCompletionClient> _logger;

    public CloudCompletionClient(CloudAnalysisClient cloud, ILogger<CloudCompletionClient> logger)
    {
        _cloud = cloud;
        _logger = logger;
    }

    public async Task<AiCompletionResult> CompleteAsync(AiCompletionRequest request, CancellationToken ct)
    {
        try
        {
            var timeout = request.Timeout > TimeSpan.Zero ? request.Timeout : Timeout.InfiniteTimeSpan;
            var response = await _cloud.SendChatAsync(request.SystemPrompt + "\n\n" + request.UserPrompt).WaitAsync(timeout, ct);
            return new AiCompletionResult { Text = response.Response };
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "AI completion failed");
            return new AiCompletionResult { IsError = true, FailureReason = ex.Message };
        }
    }
}

/// <summary>Asks the cloud's chat and reads the one JSON object of its answer.</summary>
internal static class CloudAiJson
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, AllowTrailingCommas = true };

    public static async Task<T> AskAsync<T>(CloudAnalysisClient cloud, string prompt, CancellationToken ct)
    {
        var text = (await cloud.SendChatAsync(prompt).WaitAsync(ct)).Response ?? string.Empty;
        var open = text.IndexOf('{');
        var close = text.LastIndexOf('}');
        if (open < 0 || close <= open) throw new FormatException("The AI answered without a JSON object.");
        return JsonSerializer.Deserialize<T>(text[open..(close + 1)], Options) ?? throw new FormatException("The AI answered null.");
    }
}
