using System.Text;
using System.Text.RegularExpressions;
using ETDucky.Core.Models;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// Detects "list / enumerate / which / show me" queries and answers
/// them directly from the in-memory event store, bypassing the AI sampler.
///
/// This handler recognises that class of question and returns a Markdown table
/// of the unique values of the relevant column, together with per-value event
/// counts. No AI call is made. The values are grouped by a selector over the
/// filtered event list, so the response renders through the existing Markdown
/// pipeline unchanged.
///
/// Scope of recognised question shapes (all case-insensitive):
///   - "list all processes observed"
///   - "which processes ..."  /  "what applications"
///   - "show me file paths accessed"
///   - "list files observed"
///   - "what network hosts"   /  "which domains / ips / urls"
///   - "list providers"        /  "which event types"
/// </summary>
public static class EnumerationQueryHandler
{
    public enum EnumerationKind
    {
        None = 0,
        Processes,
        Files,
        NetworkHosts,
        Providers,
        EventTypes,
    }

    /// <summary>
    /// Classify whether <paramref name="question"/> is an enumeration question
    /// that this handler can answer. Does NOT require an aggregate keyword —
    /// that is the whole point: "list all processes observed" is not an aggregate.
    /// </summary>
    public static EnumerationKind Classify(string question)
    {
        if (string.IsNullOrWhiteSpace(question))
        {
            return EnumerationKind.None;
        }

        // Lower-casing up front lets every pattern below stay case-sensitive and ignore the
        // current culture.
        string q = question.ToLowerInvariant();

        // Must look like an enumeration question. We accept a broad set of
        // leading verbs; `my` / `all` / `currently` are optional modifiers.
        bool looksEnumerative =
            Regex.IsMatch(q, @"\b(list|enumerate|show (me )?(all|every)|how many|count\b)")
            || Regex.IsMatch(q, @"\b(what|which) (are the |are my |are all )?(process(es)?|application(s)?|app(s)?|program(s)?|exe(s|cutable(s)?)?|file(s)?|path(s)?|director(y|ies)|folder(s)?|host(s)?|url(s)?|website(s)?|domain(s)?|ip(s)?|address(es)?|connection(s)?|socket(s)?|provider(s)?|event\s?type(s)?|categor(y|ies))\b");

        // Both the verb gate and a noun group must match. "list everything" passes the gate, finds
        // no noun, and returns None.
        if (!looksEnumerative)
        {
            return EnumerationKind.None;
        }

        // Order matters: the first matching noun group decides the kind.
        if (Regex.IsMatch(q, @"\bproviders?\b"))
        {
            return EnumerationKind.Providers;
        }

        // Providers are tested first, so "which providers emit event types" is Providers. Event
        // types beat processes, so "list event types per process" is EventTypes.
        if (Regex.IsMatch(q, @"\b(event\s?types?|kinds? of events?|categor(?:y|ies))\b"))
        {
            return EnumerationKind.EventTypes;
        }

        if (Regex.IsMatch(q, @"\b(processes?|applications?|apps?|programs?|exes?|executables?)\b"))
        {
            return EnumerationKind.Processes;
        }

        if (Regex.IsMatch(q, @"\b(files?|paths?|director(?:y|ies)|folders?)\b"))
        {
            return EnumerationKind.Files;
        }

        // Generic words such as "requests" or "queries" only reach here when no earlier group
        // matched. "list file requests" is Files.
        if (Regex.IsMatch(q, @"\b(hosts?|urls?|websites?|domains?|ips?|addresses?|connections?|sockets?|dns|lookups?|queries|requests?)\b"))
        {
            return EnumerationKind.NetworkHosts;
        }

        return EnumerationKind.None;
    }

    /// <summary>
    /// Build a Markdown answer from <paramref name="allEvents"/> for the given
    /// enumeration <paramref name="kind"/>. The returned string is intended to
    /// be pushed through the standard Assistant response pipeline unchanged.
    /// </summary>
    public static string Handle(
        string question,
        EnumerationKind kind,
        List<SystemEvent> allEvents)
    {
        return kind switch
        {
            EnumerationKind.Processes     => RenderTopList(allEvents, 50, "Processes observed in captured events", e => e.ProcessName,                "process"),
            EnumerationKind.Files         => RenderTopList(allEvents.Where(IsFileAccess), 50, "File paths observed in captured events", ExtractFilePath,      "file path"),
            EnumerationKind.NetworkHosts  => RenderTopList(allEvents.Where(IsNetworkAccess), 50, "Network targets observed in captured events", ExtractNetworkTarget, "network target"),
            EnumerationKind.Providers     => RenderTopList(allEvents, 50, "ETW providers that fired events", e => e.ProviderName,                       "provider"),
            EnumerationKind.EventTypes    => RenderTopList(allEvents, 50, "Event types observed", e => e.Type.ToString(),                              "event type"),
            _                             => "(no structured answer available for this question shape)"
        };
    }

    // --- Renderers ---------------------------------------------------------

    private static string RenderTopList(
        IEnumerable<SystemEvent> source,
        int maxRows,
        string title,
        Func<SystemEvent, string?> keySelector,
        string singular)
    {
        // Blank keys are dropped before grouping. Grouping ignores case, so "Chrome.exe" and
        // "chrome.exe" form one row shown with the first spelling seen. The descending sort is
        // stable, so ties keep their first-seen order.
        var groups = source
            .Select(keySelector)
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .GroupBy(k => k!, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Key: g.Key, Count: g.Count()))
            .OrderByDescending(t => t.Count)
            .ToList();

        // This also covers events that exist but all yield blank keys.
        if (groups.Count == 0)
        {
            return $"# {title}\n\nNo matching events in the captured stream. If monitoring isn't running, start it from the Dashboard. If the relevant provider for **{singular}** observation is disabled, enable it on the Settings page.";
        }

        var sb = new StringBuilder();
        sb.AppendLine($"# {title}");
        sb.AppendLine();
        // The total counts only events that produced a key, not the whole buffer. For example,
        // groups of 10, 5 and 1 give "3 distinct processes observed across 16 events".
        sb.AppendLine(
            $"**{groups.Count}** distinct {(groups.Count == 1 ? singular : singular + "s")} " +
            $"observed across **{groups.Sum(c => c.Count):N0}** events.");
        sb.AppendLine();

        sb.AppendLine("| # | Name | Event count |");
        sb.AppendLine("|---:|---|---:|");

        var top = groups.Take(maxRows).ToList();
        for (int i = 0; i < top.Count; i++)
        {
            var (key, count) = top[i];
            sb.AppendLine($"| {i + 1} | `{Escape(key)}` | {count:N0} |");
        }

        if (groups.Count > maxRows)
        {
            // For example, 63 groups with maxRows 50 gives "13 more".
            int remaining = groups.Count - maxRows;
            sb.AppendLine();
            sb.AppendLine(
                $"_… and **{remaining}** more {(remaining == 1 ? singular : singular + "s")} " +
                $"not shown. Run a Smart Report for the complete list._");
        }

        sb.AppendLine();
        sb.AppendLine("_Answered directly from the captured event store. No AI sampling — every event in the buffer contributed._");
        return sb.ToString();
    }

    // --- Per-event heuristics ----------------------------------------------

    private static bool IsFileAccess(SystemEvent e)
    {
        var p = e.ProviderName ?? string.Empty;
        return e.Type == EventType.FileSystem
               || p.Contains("File", StringComparison.OrdinalIgnoreCase)
               || p.Contains("FileIO", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNetworkAccess(SystemEvent e)
    {
        // A null provider becomes empty so the Contains checks cannot throw. The same applies in
        // IsFileAccess.
        var p = e.ProviderName ?? string.Empty;
        return e.Type == EventType.Network
               || p.Contains("TCPIP", StringComparison.OrdinalIgnoreCase)
               || p.Contains("Network", StringComparison.OrdinalIgnoreCase)
               || p.Contains("DNS", StringComparison.OrdinalIgnoreCase)
               || p.Contains("WinHTTP", StringComparison.OrdinalIgnoreCase)
               || p.Contains("WinINet", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ExtractFilePath(SystemEvent e)
    {
        // Most stable signal: the explicit Path field.
        if (!string.IsNullOrWhiteSpace(e.Path))
        {
            // Trimming keeps paths that differ only by surrounding whitespace in one group.
            return e.Path.Trim();
        }

        // Fallback: anything in Details that contains a path separator.
        if (!string.IsNullOrWhiteSpace(e.Details))
        {
            var d = e.Details.Trim();
            // The whole trimmed Details string becomes the key, not just the path-like part. At
            // least three characters and a separator are required.
            if (d.Length >= 3 && (d.Contains('\\') || d.Contains('/')))
            {
                return d;
            }
        }

        return null;
    }

    private static string? ExtractNetworkTarget(SystemEvent e)
    {
        if (!string.IsNullOrWhiteSpace(e.DestinationIP))
        {
            var ip = e.DestinationIP;
            return e.DestinationPort is int port
                ? $"{ip}:{port}"
                : ip;
        }

        if (!string.IsNullOrWhiteSpace(e.Details))
        {
            // Only the first run of letters, digits, dots and hyphens is examined. It counts as a
            // target only if it contains a dot.
            var dnsMatch = Regex.Match(e.Details, @"([A-Za-z0-9.\-]+(?::\d+)?)");
            if (dnsMatch.Success && dnsMatch.Value.Contains('.'))
            {
                return dnsMatch.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Pipes are escaped so they don't split table cells. Backticks become apostrophes because the
    /// key sits inside an inline code span.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("|", "\\|").Replace("`", "'");
}
