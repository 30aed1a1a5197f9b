using ETDucky.Core.Models;
using ETDucky.Core.Services;
using ETWMonitor.Services;
using Microsoft.Extensions.Logging;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// Result of one chat turn — the assistant's answer text plus any provider
/// names the cloud suggested. An empty list is a valid outcome.
/// </summary>
public sealed record ChatTurnResult(string Text, List<string> SuggestedProviders);

/// <summary>
/// Service for cloud-based AI chat analysis of system metrics and events
/// </summary>
public class CloudChatService
{
    private readonly CloudAnalysisClient _cloudClient;
    private readonly MonitorStateService _monitorState;
    private readonly QueryEngine _queryEngine;
    private readonly SettingsService _settings;
    private readonly ILogger<CloudChatService> _logger;

    public CloudChatService(
        CloudAnalysisClient cloudClient,
        MonitorStateService monitorState,
        QueryEngine queryEngine,
        SettingsService settings,
        ILogger<CloudChatService> logger)
    {
        _cloudClient = cloudClient;
        _monitorState = monitorState;
        _queryEngine = queryEngine;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Send a chat message, routing through the shared <see cref="QueryEngine"/>
    /// to build the prompt. Returns the answer text and the suggested providers
    /// from the cloud response.
    /// </summary>
    public async Task<ChatTurnResult> ChatAsync(string userQuestion, List<ChatHistoryMessage>? conversationHistory = null)
    {
        // Never throws. Any failure, including one from the cloud call, comes back as text
        // starting with "Analysis error: " and an empty provider list.
        try
        {
            _logger.LogInformation("Processing cloud chat: {Question}", userQuestion);

            // Events captured in the current monitoring session.
            var mergedEvents = _monitorState.GetCapturedEvents();
            _logger.LogInformation("Total events available: {Count}", mergedEvents.Count);

            // Prepend monitor meta-events so the AI has context about the monitor itself.
            var metaEvents = _monitorState.GenerateMetaEvents();
            if (metaEvents.Count > 0)
            {
                // Copied before inserting so the list returned by GetCapturedEvents is not
                // modified.
                mergedEvents = new List<SystemEvent>(mergedEvents);
                mergedEvents.InsertRange(0, metaEvents);
                _logger.LogDebug("Injected {Count} meta-events for AI context", metaEvents.Count);
            }

            // Convert chat history to ConversationMessage for multi-turn context
            List<ConversationMessage>? convHistory = null;
            // An empty history is treated the same as none and passed on as null.
            if (conversationHistory != null && conversationHistory.Any())
            {
                // Any role other than "user" becomes a non-user turn. IsError and EventCount are
                // not carried into the conversation.
                convHistory = conversationHistory.Select(h => new ConversationMessage
                {
                    Text = h.Text,
                    IsUser = h.Role == "user",
                    Timestamp = h.Timestamp
                }).ToList();
            }

            // Apply the configured chat sampling/size caps to QueryEngine.
            var monitorConfig = _settings.GetSettings().Monitoring;
            // Set before every prepare so a settings change takes effect on the next chat turn.
            _queryEngine.SetSamplingCaps(
                maxEventsForCorrelation: monitorConfig.ChatMaxEventsForCorrelation,
                maxEventsInPrompt: monitorConfig.ChatMaxEventsInPrompt);

            var prep = await _queryEngine.PrepareQueryAsync(
                userQuestion,
                mergedEvents,
                conversationHistory: convHistory,
                conversationSummary: null);

            _logger.LogInformation(
                "QueryEngine complete: {Events} events analyzed, correlation={Success}, confidence={Confidence:P0}, {Ms}ms, prompt={Len} chars",
                prep.EventsAnalyzed,
                prep.CorrelationSucceeded,
                prep.CorrelationConfidence,
                prep.ProcessingTimeMs,
                prep.Prompt.Length);

            // A preparation error is only logged; the prompt is still sent to the cloud.
            if (!string.IsNullOrEmpty(prep.Error))
            {
                _logger.LogWarning("QueryEngine reported error: {Error}", prep.Error);
            }

            var response = await _cloudClient.SendChatAsync(prep.Prompt);

            _logger.LogInformation("Received response from cloud API (suggested providers: {Count})",
                response.SuggestedProviders?.Count ?? 0);

            // A null response falls back to a default message.
            return new ChatTurnResult(
                response.Response ?? "No response from AI",
                response.SuggestedProviders ?? new());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in CloudChatService.ChatAsync");
            return new ChatTurnResult("Analysis error: " + ex.Message, new());
        }
    }
}
