namespace ETDucky.Core.Dynamic;

/// <summary>One prompt to the AI model and its text answer.</summary>
public interface IAiCompletionClient
{
    Task<AiCompletionResult> CompleteAsync(AiCompletionRequest request, CancellationToken ct);
}

public sealed class AiCompletionRequest
{
    public string SystemPrompt { get; set; } = string.Empty;
    public string UserPrompt { get; set; } = string.Empty;
    public int MaxTokens { get; set; }
    public TimeSpan Timeout { get; set; }
}

/// <summary>The model's text, or why there is none.</summary>
public sealed class AiCompletionResult
{
    public bool IsError { get; init; }
    public string? FailureReason { get; init; }
    public string? Text { get; init; }
}
