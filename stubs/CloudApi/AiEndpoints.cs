// Stand-in for the cloud API's AI model: POST /api/chat and POST /api/analyze/enhanced. There is no
// language model here; each answer is computed from the prompt or payload the request carries
// (sections, event lines, failure counts) and says that it comes from the stand-in.
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CloudApi;

public static class AiEndpoints
{
    private const string Notice = "_Answer computed by the cloud stand-in from what it was sent; it stands in for the language model._";

    /// <summary>
    /// Answerers for /api/chat, tried in order: each reads the prompt and returns an answer for a
    /// prompt format it knows, or null. The last one answers any prompt.
    /// </summary>
    public static readonly List<Func<string, ChatAnswer?>> ChatAnswerers = new()
    {
        DynamicEtwAnswers.SelectProfile,
        DynamicEtwAnswers.PlanRound,
        DynamicEtwAnswers.ProposeScript,
        AnswerEventQuestion,
        AnswerAnyPrompt,
    };

    public record ChatAnswer(string Response, List<string> SuggestedProviders);

    private record ChatRequest(string? Prompt);

    public static void MapAi(this WebApplication app)
    {
        app.MapPost("/api/chat", (HttpContext context, ChatRequest request) =>
        {
            if (context.UserId() is null) return Results.Unauthorized();
            var prompt = request.Prompt ?? "";
            var answer = ChatAnswerers.Select(a => a(prompt)).First(a => a != null)!;
            return Results.Ok(new { response = answer.Response, suggestedProviders = answer.SuggestedProviders });
        });

        app.MapPost("/api/analyze/enhanced", (HttpContext context, JsonElement payload) =>
        {
            if (context.UserId() is null) return Results.Unauthorized();
            return Results.Ok(new { response = AnalyzePayload(payload) });
        });
    }

    /// <summary>The desktop QueryEngine's prompt: "## ..." sections ending with "## Question".</summary>
    private static ChatAnswer? AnswerEventQuestion(string prompt)
    {
        var sections = Sections(prompt);
        if (!sections.TryGetValue("Question", out var question)) return null;
        question = question.Trim();
        var events = sections.FirstOrDefault(s => s.Key.StartsWith("Captured events")).Value ?? "";
        var rows = events.Split('\n').Skip(1).Select(l => l.Split(" | ")).Where(c => c.Length >= 6).ToList();

        var answer = new StringBuilder();
        answer.AppendLine(Notice);
        answer.AppendLine();
        answer.AppendLine($"**Question:** {question}");
        answer.AppendLine();
        if (rows.Count == 0)
        {
            answer.AppendLine("No events were included, so nothing can be correlated. Start monitoring, reproduce the problem, then ask again.");
        }
        else
        {
            answer.AppendLine($"I read {rows.Count} events ({string.Join(", ", rows.GroupBy(r => r[1]).Select(g => $"{g.Count()} {g.Key}"))}).");
            var failures = rows.Where(r => r[5].Length > 0 && !r[5].Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
                .GroupBy(r => (r[2], r[3], r[4], r[5])).OrderByDescending(g => g.Count()).ToList();
            if (failures.Count > 0)
            {
                answer.AppendLine();
                answer.AppendLine("Failed operations:");
                foreach (var f in failures.Take(5))
                    answer.AppendLine($"- {f.Key.Item1} {f.Key.Item2} `{f.Key.Item3}` -> **{f.Key.Item4}** ({f.Count()}x)");
            }
            var words = QuestionWords(question).ToList();
            var matching = rows.Where(r => words.Any(string.Join(' ', r).ToLowerInvariant().Contains)).ToList();
            if (matching.Count > 0)
                answer.AppendLine().AppendLine($"{matching.Count} of the events mention words of your question, first: `{string.Join(" | ", matching[0])}`.");
        }
        if (sections.TryGetValue("Local correlation", out var correlation))
        {
            var rootCause = Regex.Match(correlation, @"Root cause candidate: (.*)").Groups[1].Value.Trim();
            answer.AppendLine().AppendLine($"The local correlation's candidate: {rootCause}");
        }
        if (sections.TryGetValue("Conversation so far", out var history))
        {
            var turns = history.Split('\n').Where(t => t.StartsWith("User: ") || t.StartsWith("Assistant: ")).ToList();
            var lastUser = turns.LastOrDefault(t => t.StartsWith("User: "));
            answer.AppendLine().AppendLine($"This continues a conversation of {turns.Count} earlier messages{(lastUser != null ? $"; you last asked: \"{lastUser[6..]}\"" : "")}.");
        }

        // Providers for what the question is about and the events do not show.
        var suggested = new List<string>();
        var q = question.ToLowerInvariant();
        void Suggest(string type, string provider, params string[] words)
        {
            if (words.Any(q.Contains) && !rows.Any(r => r[1] == type)) suggested.Add(provider);
        }
        Suggest("Network", "Microsoft-Windows-Kernel-Network", "network", "connect", "internet", "dns", "http");
        Suggest("FileSystem", "Microsoft-Windows-Kernel-File", "file", "folder", "disk", "save");
        Suggest("Registry", "Microsoft-Windows-Kernel-Registry", "registry", "setting");
        Suggest("Process", "Microsoft-Windows-Kernel-Process", "process", "start", "crash", "launch");
        return new ChatAnswer(answer.ToString(), suggested);
    }

    private static ChatAnswer AnswerAnyPrompt(string prompt)
    {
        var lines = prompt.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var text = $"{Notice}\n\nThe prompt has {lines.Length} lines and {prompt.Length} characters in no format the stand-in knows. " +
                   (lines.Length > 0 ? $"Its last line reads: \"{lines[^1].Trim()}\"" : "It is empty.");
        return new ChatAnswer(text, new List<string>());
    }

    /// <summary>Markdown findings from the enhanced-analysis payload: failures, local candidate, what is missing.</summary>
    private static string AnalyzePayload(JsonElement payload)
    {
        string? Str(JsonElement e, params string[] path)
        {
            foreach (var p in path)
            {
                if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(p, out e)) return null;
            }
            return e.ValueKind == JsonValueKind.Null ? null : e.ToString();
        }

        var answer = new StringBuilder();
        answer.AppendLine(Notice);
        answer.AppendLine();
        answer.AppendLine($"**Question:** {Str(payload, "userQuestion")}");
        answer.AppendLine();
        var seconds = TimeSpan.TryParse(Str(payload, "preprocessedData", "eventSummary", "timeSpan"), System.Globalization.CultureInfo.InvariantCulture, out var span) ? span.TotalSeconds : 0;
        answer.AppendLine($"{Str(payload, "statistics", "originalEventCount")} events over {seconds:F1}s, " +
                          $"{Str(payload, "preprocessedData", "eventSummary", "failureCount")} failures; data quality {Str(payload, "aiContext", "dataQuality", "quality")}.");

        var clusters = payload.TryGetProperty("preprocessedData", out var data) && data.ValueKind == JsonValueKind.Object && data.TryGetProperty("clusters", out var c)
            ? c.EnumerateArray().ToList() : new List<JsonElement>();
        foreach (var cluster in clusters)
        {
            answer.AppendLine($"- {Str(cluster, "name")}");
        }

        // Cluster type 1 is Failure.
        var failed = clusters.Where(cl => Str(cl, "type") == "1").SelectMany(cl => cl.GetProperty("keyEvents").EnumerateArray()).ToList();
        answer.AppendLine();
        if (failed.Count > 0)
        {
            var byResult = failed.GroupBy(e => Str(e, "result")).OrderByDescending(g => g.Count()).First();
            var e = byResult.First();
            answer.AppendLine($"**Finding:** the most common failure is {byResult.Key}: `{Str(e, "processName")}` {Str(e, "operation")} `{Str(e, "path")}`. " +
                              $"{failed.Count} distinct failed operation(s) are in the capture.");
        }
        else
        {
            answer.AppendLine("**Finding:** no operation failed in the capture, so the cause lies outside what was recorded.");
        }

        var confidence = double.TryParse(Str(payload, "localCorrelation", "confidenceScore"), System.Globalization.CultureInfo.InvariantCulture, out var score) ? score : 0;
        var rootCause = Str(payload, "localCorrelation", "analysis", "rootCause");
        if (rootCause != null)
            answer.AppendLine().AppendLine($"The local candidate ({confidence:P0} confidence) was: {rootCause}");
        if (payload.TryGetProperty("localCorrelation", out var lc) && lc.ValueKind == JsonValueKind.Object
            && lc.TryGetProperty("analysis", out var an) && an.ValueKind == JsonValueKind.Object
            && an.TryGetProperty("missing", out var missing) && missing.GetArrayLength() > 0)
        {
            answer.AppendLine().AppendLine("To be sure, capture again with:");
            foreach (var m in missing.EnumerateArray()) answer.AppendLine($"- {m}");
        }
        return answer.ToString();
    }

    /// <summary>The words of four characters or more in a question, lower-cased, each once, in the order they first appear.</summary>
    internal static IEnumerable<string> QuestionWords(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"[\w.\-]{4,}").Select(m => m.Value).Distinct();

    internal static Dictionary<string, string> Sections(string prompt)
    {
        var sections = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(prompt.Replace("\r", ""), @"^## (.+)\n((?:(?!## ).*\n?)*)", RegexOptions.Multiline))
            sections[m.Groups[1].Value.Trim()] = m.Groups[2].Value;
        return sections;
    }
}
