/*
 * Builds a fixed ten-event capture with Ev and Capture, in which report.exe fails three times to
 * open one sheet. It feeds that capture to EnhancedAnalysisService, CorrelationOrchestrator,
 * QueryEngine and EnumerationQueryHandler, and asserts on the exact text they return. The cloud
 * client wraps an HttpClient that is either unconfigured, pointed at a port that refuses
 * connections, or pointed at the CloudStandIn server with a signed-in token. Which of these is
 * used decides between a local answer, error text and a cloud answer. CloudChatService is checked
 * on its unauthenticated path, and KbDocxRenderer on a .docx it writes to a temp folder.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ETDucky.Core.Analysis;
using ETDucky.Core.Models;
using ETDucky.Core.Services;
using ETWMonitor.Services;
using ETWMonitor.Tests.Support;
using EtwMonitor.Desktop.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace ETWMonitor.Tests;

/// <summary>
/// The core library's local correlation and prompts, and the analysis services built on them, on
/// events the tests make: failed file opens on one path among successful operations, a process
/// start and network connections.
/// </summary>
public class CoreAnalysisTests
{
    /// <summary>
    /// A logger with no sinks configured, so the services' log calls produce nothing and every
    /// assertion rests on returned text alone.
    /// </summary>
    private static readonly Serilog.ILogger Logger = new Serilog.LoggerConfiguration().CreateLogger();
    /// <summary>
    /// Every event time is an offset from this fixed UTC instant, so orderings, timelines and
    /// durations come out the same on every run.
    /// </summary>
    private static readonly DateTime T0 = new(2025, 3, 1, 9, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// The one path that fails; tests drop every event on it to get a capture with no repeated
    /// failure, or with no failure at all.
    /// </summary>
    private const string Sheet = @"C:\Data\report.xlsx";

    /// <summary>
    /// Places an event ms milliseconds after T0. Every event shares process id 4100, so processes
    /// differ only by name, and the network fields stay null unless passed.
    /// </summary>
    private static SystemEvent Ev(int ms, EventType type, string process, string op, string? path, string? result,
        string? ip = null, int? port = null) => new()
    {
        Timestamp = T0.AddMilliseconds(ms), Type = type, ProcessName = process, ProcessId = 4100, Operation = op,
        Path = path, Result = result, DestinationIP = ip, DestinationPort = port,
    };

    /// <summary>report.exe starts, fails to open the sheet three times, and works otherwise.</summary>
    private static List<SystemEvent> Capture() => new()
    {
        Ev(0, EventType.Process, "report.exe", "Start", null, "SUCCESS"),
        Ev(40, EventType.FileSystem, "report.exe", "Load", @"C:\Windows\System32\kernel32.dll", "SUCCESS"),
        Ev(60, EventType.Registry, "report.exe", "QueryValue", @"HKLM\Software\Report\Settings", "SUCCESS"),
        Ev(100, EventType.FileSystem, "report.exe", "Open", Sheet, "ACCESS_DENIED"),
        Ev(200, EventType.FileSystem, "report.exe", "Open", Sheet, "ACCESS_DENIED"),
        Ev(300, EventType.FileSystem, "report.exe", "Open", Sheet, "ACCESS_DENIED"),
        Ev(350, EventType.FileSystem, "report.exe", "Open", @"C:\Data\template.docx", "SUCCESS"),
        Ev(400, EventType.Network, "chrome.exe", "Connect", null, "SUCCESS", "142.250.1.1", 443),
        Ev(450, EventType.Network, "report.exe", "Connect", null, "SUCCESS", "10.0.0.5", 445),
        Ev(500, EventType.Network, "chrome.exe", "Connect", null, "SUCCESS", "142.250.1.1", 443),
    };

    /// <summary>
    /// Each client gets a fresh AuthenticationService; tests that reach the cloud pass their token
    /// explicitly as authToken.
    /// </summary>
    private static CloudAnalysisClient Client(HttpClient http) => new(http, new AuthenticationService());

    [Fact]
    public async Task Local_analysis_names_the_failing_path_and_counts()
    {
        // No authToken is passed and the expected text is the local report, so this path needs no
        // server address.
        var service = new EnhancedAnalysisService(Logger, Client(new HttpClient()));

        var answer = await service.AnalyzeWithCorrelationAsync("Why can't report.exe open my spreadsheet?", Capture());

        // The three ACCESS_DENIED opens of Sheet collapse into one grouped entry, "x3", beside the
        // total count of 3.
        Assert.Contains($"`report.exe` failed 3 times on `{Sheet}` (Open: ACCESS_DENIED x3)", answer);
        Assert.Contains("Analysis Results", answer);
        Assert.Contains("Resolve Access Permission Issue", answer);
        Assert.Contains("Event Timeline", answer);
        // 3 events but 1 distinct: the three failures share operation, path and result, so they
        // form a single distinct failure.
        Assert.Contains("[FAILURE] Failed operations (3 events, 1 distinct): ACCESS_DENIED x3", answer);
        Assert.Contains("Error Events", answer);
        // Error rows show only the file name, report.xlsx, not the full path.
        Assert.Contains($"**report.exe** - Open - `{Path.GetFileName(Sheet)}` -> **ACCESS_DENIED**", answer);
        // All ten events count, including the successes and the other process's connections.
        Assert.Contains("**Events Analyzed:** 10", answer);
    }

    [Fact]
    public async Task Low_confidence_with_a_token_takes_the_answer_from_the_cloud()
    {
        // Starts the CloudStandIn server and disposes it when the test ends.
        await using var cloud = await CloudStandIn.StartAsync();
        var service = new EnhancedAnalysisService(Logger, Client(cloud.Client()));
        // Failures spread over three paths, none repeated: no strong candidate.
        var events = Capture().Where(e => e.Path != Sheet).ToList();
        events.Add(Ev(110, EventType.FileSystem, "report.exe", "Open", @"C:\Data\a.xlsx", "ACCESS_DENIED"));
        events.Add(Ev(120, EventType.FileSystem, "report.exe", "Open", @"C:\Data\b.xlsx", "NAME_NOT_FOUND"));
        events.Add(Ev(130, EventType.FileSystem, "report.exe", "Open", @"C:\Data\c.xlsx", "SHARING_VIOLATION"));

        // With a token and no strong candidate, the answer is the server's reply. That reply
        // echoes the question and the three distinct failures, and the local "Analysis Results"
        // section is absent.
        var answer = await service.AnalyzeWithCorrelationAsync("What is wrong with my files?", events, authToken: SignIn.Token(cloud));

        Assert.Contains("stands in for the language model", answer);
        Assert.Contains("**Question:** What is wrong with my files?", answer);
        Assert.Contains("3 distinct failed operation(s)", answer);
        Assert.Contains("**Failures Detected:** 3", answer);
        Assert.DoesNotContain("Analysis Results", answer);
    }

    [Fact]
    public async Task Analysis_errors_come_back_as_the_codes_own_text()
    {
        // Loopback port 1 refuses connections here, so any cloud call fails with the connection
        // error asserted below.
        var service = new EnhancedAnalysisService(Logger, Client(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1") }));

        // An empty capture returns the fixed message even with a token, before any connection is
        // tried.
        var empty = await service.AnalyzeWithCorrelationAsync("Why?", new List<SystemEvent>(), authToken: "token-1");
        var noFailure = Capture().Where(e => e.Path != Sheet).ToList();
        // No failing event plus a token sends the work to the cloud; the refused connection comes
        // back as answer text, not as an exception.
        var unreachable = await service.AnalyzeWithCorrelationAsync("Why is it slow?", noFailure, authToken: "token-1");
        // The same capture without a token stays local, and local correlation finds no cause to
        // name.
        var noToken = await service.AnalyzeWithCorrelationAsync("Why is it slow?", noFailure);

        Assert.Equal("No events to analyze. Start monitoring, reproduce the problem, then ask again.", empty);
        Assert.Contains("Analysis error: Connection refused", unreachable);
        Assert.Contains("Unable to determine root cause", noToken);
    }

    [Fact]
    public async Task Correlation_weighs_the_evidence_for_its_candidate()
    {
        // Built with a logger only; each assertion reads the LocalCorrelation that
        // PrepareForServerAsync fills in.
        var orchestrator = new CorrelationOrchestrator(Logger);

        var repeated = await orchestrator.PrepareForServerAsync("Why can't report.exe open the sheet?", Capture());
        var withSuccess = Capture();
        // One later success on the same path lowers the confidence, and the root cause calls the
        // failure intermittent.
        withSuccess.Add(Ev(600, EventType.FileSystem, "report.exe", "Open", Sheet, "SUCCESS"));
        var intermittent = await orchestrator.PrepareForServerAsync("Why can't report.exe open the sheet?", withSuccess);
        // Skip(1) drops the Process Start event, so the start of report.exe is listed as missing
        // evidence.
        var noStart = await orchestrator.PrepareForServerAsync("Why?", Capture().Skip(1).ToList());
        // Without the failing opens and the network events, nothing is blamed: no root cause,
        // confidence below 0.75, and exactly these two Missing entries in this order.
        var noFailure = await orchestrator.PrepareForServerAsync("Why is the network slow?",
            Capture().Where(e => e.Path != Sheet && e.Type != EventType.Network).ToList());

        Assert.True(intermittent.LocalCorrelation!.ConfidenceScore < repeated.LocalCorrelation!.ConfidenceScore);
        Assert.Contains("succeeded 1 time, so the failure is intermittent", intermittent.LocalCorrelation.Analysis!.RootCause);

        Assert.Contains("Process start of `report.exe` (it was already running when capture began)", noStart.LocalCorrelation!.Analysis!.Missing);

        Assert.Null(noFailure.LocalCorrelation!.Analysis!.RootCause);
        Assert.True(noFailure.LocalCorrelation.ConfidenceScore < 0.75);
        Assert.Equal(new[] { "A failed operation: no captured event reported an error", "Network events (none captured)" },
            noFailure.LocalCorrelation.Analysis.Missing);
    }

    [Fact]
    public async Task The_prompt_keeps_failures_within_the_caps_and_carries_the_conversation()
    {
        var engine = new QueryEngine(Logger);
        var events = Capture();
        events.AddRange(Enumerable.Range(0, 40).Select(i => Ev(1000 + i, EventType.FileSystem, "svc.exe", "Read", $@"C:\Logs\{i}.log", "SUCCESS")));
        var history = new List<ConversationMessage>
        {
            new() { Text = "Is report.exe running?", IsUser = true },
            new() { Text = "Yes, it started at 09:00.", IsUser = false },
        };

        // The capture has 50 events, 10 plus 40 reads; at most 20 go to correlation and at most 5
        // into the prompt's event table.
        engine.SetSamplingCaps(maxEventsForCorrelation: 20, maxEventsInPrompt: 5);
        var prep = await engine.PrepareQueryAsync("Why does it fail?", events, conversationHistory: history, conversationSummary: null);

        // EventsAnalyzed reports the correlation cap, 20, not the 50 captured.
        Assert.Equal(20, prep.EventsAnalyzed);
        Assert.True(prep.CorrelationSucceeded);
        Assert.Contains("## Captured events (showing 5 of 50)", prep.Prompt);
        // The 5 rows shown include all three failing opens, even though the 40 successful reads
        // far outnumber them.
        Assert.Equal(3, prep.Prompt.Split('\n').Count(l => l.Contains($"| Open | {Sheet} | ACCESS_DENIED")));
        // Prompt lines may end in \r\n, so carriage returns are stripped before matching; the
        // history appears as User and Assistant lines in order.
        Assert.Contains("User: Is report.exe running?\nAssistant: Yes, it started at 09:00.", prep.Prompt.Replace("\r", ""));
        Assert.EndsWith("## Question\nWhy does it fail?", prep.Prompt.Replace("\r", "").TrimEnd());

        // An empty capture still yields a prompt, with "(none)" in place of events, and reports
        // the problem through Error rather than by throwing.
        var none = await engine.PrepareQueryAsync("Why?", new List<SystemEvent>(), conversationHistory: null, conversationSummary: null);
        Assert.False(none.CorrelationSucceeded);
        Assert.Contains("No events to analyze", none.Error);
        Assert.Contains("(none)", none.Prompt);
    }

    [Fact]
    public void Which_processes_is_answered_with_a_table_from_the_events()
    {
        var events = Capture();

        // Classify maps the question to an enumeration kind; Handle then builds the markdown table
        // from the events alone, with no correlation.
        var kind = EnumerationQueryHandler.Classify("Which processes touched the network?");
        var table = EnumerationQueryHandler.Handle("Which processes touched the network?", kind, events);
        var files = EnumerationQueryHandler.Handle("list files", EnumerationQueryHandler.Classify("list files"), events);

        Assert.Equal(EnumerationQueryHandler.EnumerationKind.Processes, kind);
        Assert.Contains("**2** distinct", table);
        // Rows are ranked by event count: report.exe has 8 of the 10 events, the other process 2.
        Assert.Contains("| 1 | `report.exe` | 8 |", table);
        Assert.Contains("| 2 | `chrome.exe` | 2 |", table);
        // File events are found by their type, whatever their provider.
        Assert.Contains($"| 1 | `{Sheet}` | 3 |", files);
        // A why-question is not an enumeration, so it gets kind None.
        Assert.Equal(EnumerationQueryHandler.EnumerationKind.None, EnumerationQueryHandler.Classify("Why is it slow?"));
    }

    [Fact]
    public async Task Chat_without_sign_in_gives_the_codes_own_error_text()
    {
        // The chat service is assembled by hand from new settings and monitor state; nothing signs
        // in, so the call stops at authentication.
        var chat = new CloudChatService(Client(new HttpClient()), new MonitorStateService(new SettingsService(),
            new ProviderAvailabilityService(NullLogger<ProviderAvailabilityService>.Instance), Logger), new QueryEngine(Logger),
            new SettingsService(), NullLogger<CloudChatService>.Instance);

        var answer = await chat.ChatAsync("Why does report.exe fail?");

        // The failure comes back as the answer's text, with no suggested providers.
        Assert.Equal("Analysis error: Not authenticated", answer.Text);
        Assert.Empty(answer.SuggestedProviders);
    }

    [Fact]
    public void Render_writes_a_word_document_with_headings_table_and_list()
    {
        // A fresh temp subfolder per run, so no earlier file is reopened.
        var path = Path.Combine(Directory.CreateTempSubdirectory("kb-").FullName, "kb.docx");
        // The markdown holds each construct checked below: two headings, a link, an ordered list,
        // a bullet, a quote, a fenced block, a table, and two more ordered lists split by a
        // paragraph, the second starting at 3.
        var markdown = "# Access denied on report.xlsx\n\nSee [the log](https://example.org/log).\n\n## Steps\n\n1. Check permissions\n2. Retry\n\n" +
                       "- report.exe\n\n> Run as the file's owner.\n\n```\nicacls report.xlsx\n```\n\n| Process | Count |\n|---|---|\n| report.exe | 3 |\n" +
                       "\n1. Log off\n\nThen:\n\n3. Log on\n";

        KbDocxRenderer.Render(path, markdown);

        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart!.Document!.Body!;
        // Pairs each top-level paragraph's style id with its text, for the heading and code-block
        // checks.
        var styled = body.Elements<Paragraph>().Select(p => (Style: p.ParagraphProperties?.ParagraphStyleId?.Val?.Value, p.InnerText)).ToList();
        Assert.Contains(("Heading1", "Access denied on report.xlsx"), styled);
        Assert.Contains(("Heading2", "Steps"), styled);
        // Paragraphs that carry numbering properties are the list items, bullets included, in
        // document order.
        var listItems = body.Elements<Paragraph>().Where(p => p.ParagraphProperties?.NumberingProperties != null).Select(p => p.InnerText);
        Assert.Equal(new[] { "Check permissions", "Retry", "report.exe", "Log off", "Log on" }, listItems);
        // Each ordered list restarts at its own first number: 1, 1 and 3.
        var numbering = doc.MainDocumentPart.NumberingDefinitionsPart!.Numbering!.Elements<NumberingInstance>();
        // Follows an item's numbering id to its NumberingInstance and reads that instance's start
        // override, or null when it has none.
        int? Start(string item) => numbering.Single(n => n.NumberID!.Value == body.Elements<Paragraph>().Single(p => p.InnerText == item)
            .ParagraphProperties!.NumberingProperties!.NumberingId!.Val!.Value).Descendants<StartOverrideNumberingValue>().SingleOrDefault()?.Val?.Value;
        Assert.Equal(new int?[] { 1, 1, 3 }, new[] { Start("Check permissions"), Start("Log off"), Start("Log on") });
        var table = Assert.Single(body.Elements<Table>());
        // A row's InnerText runs its cell texts together, so the header row reads ProcessCount.
        Assert.Equal(new[] { "ProcessCount", "report.exe3" }, table.Elements<TableRow>().Select(r => r.InnerText));
        Assert.Contains(body.Descendants<Hyperlink>(), h => h.InnerText == "the log");
        // The fenced code's text survives as paragraph text.
        Assert.Contains(styled, p => p.InnerText.Contains("icacls report.xlsx"));
    }
}
