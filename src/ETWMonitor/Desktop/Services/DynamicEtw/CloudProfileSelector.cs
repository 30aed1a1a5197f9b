/*
 * Lists every profile in ProfileCatalog.All in the prompt, with its default duration and
 * description. It then asks the cloud AI through CloudAiJson.AskAsync for a JSON answer and maps
 * that answer onto a ProfileSelection tagged with this selector's name. A failure other than the
 * caller's cancellation is logged and reported as no match.
 */
using System.Text;
using ETDucky.Core.Capture.Profiles;
using ETWMonitor.Services;
using Microsoft.Extensions.Logging;

namespace EtwMonitor.Desktop.Services.DynamicEtw;

/// <summary>
/// Picks a catalog profile for the reported issue by asking the cloud AI, with the catalog in the
/// prompt. When the AI cannot be asked or answers no profile, the pick is no match, with the reason.
/// </summary>
public sealed class CloudProfileSelector : IProfileSelector
{
    private readonly CloudAnalysisClient _cloud;
    private readonly ILogger<CloudProfileSelector> _logger;

    public CloudProfileSelector(CloudAnalysisClient cloud, ILogger<CloudProfileSelector> logger)
    {
        _cloud = cloud;
        _logger = logger;
    }

    public async Task<ProfileSelection> SelectAsync(ProfileSelectionContext context, CancellationToken ct)
    {
        var prompt = new StringBuilder()
            .AppendLine("## CAPTURE PROFILE SELECTION")
            .AppendLine($"Pick the one capture profile whose events best show the cause of the issue reported on this {context.AgentOsFamily} machine, or none when no profile fits.")
            .AppendLine("Answer with one JSON object: {\"profile\": \"<name>\" or null, \"durationSeconds\": <seconds> or null, \"confidence\": <0 to 1>, \"rationale\": \"<why>\"}")
            .AppendLine()
            .AppendLine("## REPORTED ISSUE")
            .AppendLine(context.ReportedIssue)
            .AppendLine()
            .AppendLine("## PROFILES");
        // The duration is formatted to whole seconds, so a 30-second default reads "- Name (30s):
        // description".
        foreach (var p in ProfileCatalog.All) prompt.AppendLine($"- {p.Name} ({p.DefaultDuration.TotalSeconds:0}s): {p.Description}");

        try
        {
            var answer = await CloudAiJson.AskAsync<Answer>(_cloud, prompt.ToString(), ct);
            // A null or whitespace profile name means no match; the name is trimmed, and a null
            // duration leaves no override.
            return new ProfileSelection
            {
                IsNoMatch = string.IsNullOrWhiteSpace(answer.Profile),
                ProfileName = answer.Profile?.Trim() ?? string.Empty,
                DurationSecondsOverride = answer.DurationSeconds,
                Confidence = answer.Confidence,
                Rationale = answer.Rationale ?? string.Empty,
                SelectorName = nameof(CloudProfileSelector),
            };
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // This is skipped when the caller cancelled, so cancellation propagates rather than
            // being reported as no match.
            _logger.LogWarning(ex, "Profile selection failed");
            return new ProfileSelection { IsNoMatch = true, Rationale = $"The AI could not pick a profile: {ex.Message}", SelectorName = nameof(CloudProfileSelector) };
        }
    }

    /// <summary>
    /// Profile and DurationSeconds are nullable, so a JSON null stays null instead of becoming 0.
    /// </summary>
    private sealed class Answer
    {
        public string? Profile { get; set; }
        public int? DurationSeconds { get; set; }
        public double Confidence { get; set; }
        public string? Rationale { get; set; }
    }
}
