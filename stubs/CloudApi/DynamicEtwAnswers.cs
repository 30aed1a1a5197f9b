// Stand-in for the AI model's answers to the desktop's dynamic-ETW prompts: the capture profile
// selection, the live investigation's round plans and the remediation scripts, each in the JSON its
// caller reads. No model runs: each answer is computed from the prompt (the issue's words against
// the profiles and providers listed, the last capture's counts, the action or lookup the issue
// names) and says that it comes from the stand-in.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CloudApi;

public static class DynamicEtwAnswers
{
    private const string Source = "Computed by the cloud stand-in from the prompt, standing in for the language model";

    private static readonly HashSet<string> StopWords = new()
    {
        "that", "this", "with", "when", "what", "from", "have", "there", "their", "they", "them", "into", "than",
        "then", "some", "just", "only", "every", "each", "does", "will", "would", "could", "should", "which",
        "while", "where", "after", "before", "keep", "keeps", "seconds", "watch", "please", "need", "want",
    };

    /// <summary>Topics the kernel logger's event groups cover (file, registry, process, network, disk).</summary>
    private static readonly HashSet<string> KernelTopics = Stems("file folder write read save delete disk registry key setting process program start crash launch network connect internet download");

    private static string Json(object value) => JsonSerializer.Serialize(value, JsonSerializerOptions.Web);

    /// <summary>Words of four letters or more, by their first four letters, so "writes" meets "write".</summary>
    private static HashSet<string> Stems(string text) => Words(text).Select(w => w[..4]).ToHashSet();

    private static IEnumerable<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), "[a-z]{4,}").Select(m => m.Value).Where(w => !StopWords.Contains(w));

    /// <summary>A capture time the issue asks for ("for 10 seconds", "15s").</summary>
    private static int? StatedSeconds(string issue) =>
        Regex.Match(issue, @"(\d+)\s*(?:s|secs?|seconds?)\b", RegexOptions.IgnoreCase) is { Success: true } m ? int.Parse(m.Groups[1].Value) : null;

    /// <summary>The profile whose name and description share the most words with the issue; none when no word is shared.</summary>
    public static AiEndpoints.ChatAnswer? SelectProfile(string prompt)
    {
        var sections = AiEndpoints.Sections(prompt);
        if (!sections.ContainsKey("CAPTURE PROFILE SELECTION") || !sections.TryGetValue("REPORTED ISSUE", out var issue)) return null;
        var issueWords = Words(issue).ToList();
        var best = Regex.Matches(sections.GetValueOrDefault("PROFILES", ""), @"^- (\S+) \(\d+s\): (.*)$", RegexOptions.Multiline)
            .Select(m => (Name: m.Groups[1].Value, Stems: Stems(m.Groups[1].Value + " " + m.Groups[2].Value)))
            .Select(p => (p.Name, Shared: issueWords.Where(w => p.Stems.Contains(w[..4])).Distinct().ToList()))
            .OrderByDescending(p => p.Shared.Count)
            .FirstOrDefault();
        var answer = best.Shared is not { Count: > 0 }
            ? new { profile = (string?)null, durationSeconds = (int?)null, confidence = 0.0, rationale = $"{Source}: no profile shares a word with the issue." }
            : new
            {
                profile = (string?)best.Name,
                durationSeconds = StatedSeconds(issue),
                confidence = Math.Min(0.9, 0.3 + 0.15 * best.Shared.Count),
                rationale = $"{Source}: the issue's words {string.Join(", ", best.Shared.Select(w => $"'{w}'"))} match the {best.Name} profile.",
            };
        return new AiEndpoints.ChatAnswer(Json(answer), new List<string>());
    }

    /// <summary>
    /// Round plans: with nothing enabled, enable the available providers the issue names (or the
    /// kernel logger, for the topics its groups cover); once a capture is in, disable the providers
    /// that recorded nothing and conclude from the counts.
    /// </summary>
    public static AiEndpoints.ChatAnswer? PlanRound(string prompt)
    {
        var sections = AiEndpoints.Sections(prompt);
        if (!sections.TryGetValue("INVESTIGATION ROUND PLAN", out var header) || !sections.TryGetValue("REPORTED ISSUE", out var issue)) return null;
        var rounds = Regex.Match(header, @"round (\d+) of at most (\d+)");
        var lastRound = rounds.Success && rounds.Groups[1].Value == rounds.Groups[2].Value;
        var maxProviders = int.TryParse(Regex.Match(sections.GetValueOrDefault("BUDGET", ""), @"At most (\d+) providers").Groups[1].Value, out var cap) ? cap : 1;
        var enabled = Regex.Matches(sections.GetValueOrDefault("ENABLED PROVIDERS", ""), @"^([0-9a-f-]{36}) (.+?) keywords=", RegexOptions.Multiline)
            .Select(m => (Guid: m.Groups[1].Value, Name: m.Groups[2].Value)).ToList();
        var capture = sections.GetValueOrDefault("LAST CAPTURE", "");
        var total = long.TryParse(Regex.Match(capture, @"^(\d+) events", RegexOptions.Multiline).Groups[1].Value, out var n) ? n : 0;
        var rows = capture.Split('\n').Select(l => l.Split(" | ")).Where(c => c.Length == 5).ToList();
        var issueStems = Stems(issue);

        if (enabled.Count == 0 && !lastRound)
        {
            var picks = Regex.Matches(sections.GetValueOrDefault("AVAILABLE PROVIDERS", ""), @"^([0-9a-f-]{36}) (.+) \((\w+)\)$", RegexOptions.Multiline)
                .Select(m => (Guid: m.Groups[1].Value, Name: m.Groups[2].Value, Tier: m.Groups[3].Value))
                .Where(p => Stems(p.Name).Overlaps(issueStems) || (p.Tier == "Kernel" && KernelTopics.Overlaps(issueStems)))
                .Take(maxProviders).ToList();
            if (picks.Count > 0)
                return new AiEndpoints.ChatAnswer(Json(new
                {
                    enable = picks.Select(p => new { guid = p.Guid, name = p.Name, keywordsAny = ulong.MaxValue, level = 4 }),
                    disable = Array.Empty<string>(),
                    captureSeconds = StatedSeconds(issue) ?? 15,
                    rationale = $"{Source}: enabling {string.Join(", ", picks.Select(p => p.Name))}, which cover what the issue is about.",
                    conclude = false,
                    conclusionRationale = (string?)null,
                    confidence = 0.3,
                }), new List<string>());
        }

        var quiet = enabled.Where(p => !rows.Any(r => r[0] == p.Name)).ToList();
        var top = rows.Take(3).Select(r => $"{r[0]} {r[2]}/{r[3]} ({r[4]})").ToList();
        return new AiEndpoints.ChatAnswer(Json(new
        {
            enable = Array.Empty<object>(),
            disable = quiet.Select(p => p.Guid),
            captureSeconds = 0,
            rationale = $"{Source}: " + (enabled.Count == 0 ? "no available provider covers the issue." : $"the last capture holds {total} events; concluding."),
            conclude = true,
            conclusionRationale = total > 0
                ? $"{total} events were captured while the issue was watched; the most frequent: {string.Join(", ", top)}."
                : "No event was captured while the issue was watched, so its cause lies outside what the enabled providers record.",
            confidence = total > 0 ? 0.6 : 0.2,
        }), new List<string>());
    }

    /// <summary>
    /// Remediation scripts: stopping, restarting or uninstalling what the issue names; a lookup of
    /// what it asks for; or, from captured evidence, a script that collects follow-up data. Else it
    /// declines.
    /// </summary>
    public static AiEndpoints.ChatAnswer? ProposeScript(string prompt)
    {
        var sections = AiEndpoints.Sections(prompt);
        if (!sections.TryGetValue("ORIGINAL ISSUE", out var issue) || !prompt.Contains("\"declined\"")) return null;
        var text = issue.Replace("(no dynamic-ETW evidence gathered)", "").Trim();
        var lower = text.ToLowerInvariant();
        var action = Regex.Match(text, @"\b(kill|stop|close|exit|terminate|quit|end|restart|uninstall|remove)\s+(?:all\s+)?(?:the\s+)?([\w.\-]+)", RegexOptions.IgnoreCase);
        var target = action.Success ? Regex.Replace(action.Groups[2].Value, @"\.exe$", "", RegexOptions.IgnoreCase) : "";
        var evidence = sections.GetValueOrDefault("DYNAMIC-ETW EVIDENCE", "");

        (string Description, string Script, string Risk)? proposal = action.Groups[1].Value.ToLowerInvariant() switch
        {
            "restart" => ($"Restarts the {target} service.", $"Restart-Service -Name '{target}' -ErrorAction Stop\n\"Restarted {target}.\"", "medium"),
            "uninstall" or "remove" => ($"Uninstalls the installed packages named like {target}.",
                $"$packages = @(Get-Package -Name '*{target}*' -ErrorAction SilentlyContinue)\n$packages | Uninstall-Package -Force\n\"Uninstalled $($packages.Count) package(s) named like {target}.\"", "high"),
            { Length: > 0 } => ($"Stops every running {target} process.",
                $"$targets = @(Get-Process -Name '{target}' -ErrorAction SilentlyContinue)\n$targets | Stop-Process -Force\n\"Stopped $($targets.Count) {target} process(es).\"", "medium"),
            _ when Regex.IsMatch(lower, @"\bip\b|network (config|adapter)|dns server|default gateway") => ("Lists this machine's network addresses.",
                "[System.Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces() | ForEach-Object {\n    foreach ($a in $_.GetIPProperties().UnicastAddresses) { \"$($_.Name): $($a.Address)\" }\n}", "low"),
            _ when Regex.IsMatch(lower, "disk space|free space|how much space") || Regex.IsMatch(evidence, @"\| (FileIO|DiskIO) \|") =>
                ("Lists the used and free space of each drive.", "Get-PSDrive -PSProvider FileSystem | ForEach-Object { \"$($_.Name) $($_.Root): $($_.Used) bytes used, $($_.Free) bytes free\" }", "low"),
            _ when Regex.IsMatch(lower, "hostname|computer name|current user|logged in user|who ?am ?i") =>
                ("Shows the computer name and the current user.", "\"Computer: $([Environment]::MachineName)\"\n\"User: $([Environment]::UserName)\"", "low"),
            _ when Regex.IsMatch(lower, "processes") || evidence.Length > 0 =>
                ("Lists the processes using the most memory.", "Get-Process | Sort-Object WorkingSet64 -Descending | Select-Object -First 10 | ForEach-Object { \"$($_.Name) $($_.Id) $($_.WorkingSet64)\" }", "low"),
            _ => null,
        };

        var answer = proposal is { } p
            ? Json(new { declined = false, description = $"{p.Description} ({Source}.)", content = p.Script, risk = p.Risk })
            : Json(new { declined = true, description = $"{Source}: the issue names no action, lookup or evidence a script could act on.", content = "", risk = "low" });
        return new AiEndpoints.ChatAnswer(answer, new List<string>());
    }
}
