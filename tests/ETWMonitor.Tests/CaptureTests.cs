/*
 * Tests of the capture layer, from raw event to SystemEvent and on to the live engine. Kernel
 * builds a RawEtwEvent with the kernel provider's identity, a fixed timestamp, the process name
 * "report" and a payload dictionary. The mapping tests pass it to SystemEventMapper.Map and check
 * how the task and opcode choose the EventType and operation name, how status and exit codes
 * become result text, and which events Map drops by returning null. The last two tests drive
 * WindowsDynamicCaptureEngine: one writes files from this process and from a child shell to check
 * the own-process filter, and the other fills the provider budget set by BudgetCaps.
 */
using System.Diagnostics;
using System.Net;
using ETDucky.Core.Capture;
using ETDucky.Core.Capture.Dynamic;
using ETDucky.Core.Capture.Profiles;
using ETDucky.Core.Models;
using Microsoft.Diagnostics.Tracing;

namespace ETWMonitor.Tests;

/// <summary>The capture's rules: how raw ETW events become SystemEvents, the own-process filter and the budget.</summary>
public class CaptureTests
{
    /// <summary>
    /// A logger with no sinks, so the engines' log output is discarded.
    /// </summary>
    private static readonly Serilog.ILogger Logger = new Serilog.LoggerConfiguration().CreateLogger();

    /// <summary>
    /// The tuples become the payload dictionary, so ToDictionary throws if a call repeats a field
    /// name.
    /// </summary>
    private static RawEtwEvent Kernel(string task, string opcode, int pid, params (string Name, object? Value)[] payload) =>
        new(RawEtwEvent.KernelProviderGuid, RawEtwEvent.KernelProviderName, RawEtwEvent.ClassicEventId, task, opcode,
            new DateTime(2025, 3, 1, 10, 0, 0), pid, "report", payload.ToDictionary(p => p.Name, p => p.Value));

    [Fact]
    public void FileAndRegistryEvents_TakeTheirPath_ResultFromTheStatus_AndDurationFromTheElapsedTime()
    {
        // IrpPtr is a kernel pointer, and the Details assertion below expects only CreateOptions
        // to remain.
        var file = SystemEventMapper.Map(Kernel("FileIO", "Create", 812,
            ("IrpPtr", 0xFFFF8001UL), ("CreateOptions", 16), ("FileName", @"C:\Users\me\report.xlsx")))!;
        // The status is cast unchecked to a negative Int32, and the next event passes its status
        // as a uint, so the mapper must read both forms. The expected path is KeyName and
        // ValueName joined by a backslash.
        var registry = SystemEventMapper.Map(Kernel("Registry", "QueryValue", 812,
            ("Status", unchecked((int)0xC0000034)), ("ElapsedTimeMSec", 1.5), ("KeyName", @"\REGISTRY\MACHINE\SOFTWARE\Report"), ("ValueName", "Path")))!;
        var denied = SystemEventMapper.Map(Kernel("Registry", "Open", 812, ("Status", 0xC0000022U), ("KeyName", @"\REGISTRY\USER")))!;

        Assert.Equal((EventType.FileSystem, "CreateFile", @"C:\Users\me\report.xlsx", "SUCCESS", 812, "report"),
            (file.Type, file.Operation, file.Path, file.Result, file.ProcessId, file.ProcessName));
        Assert.Equal("CreateOptions=16", file.Details); // kernel pointers are left out
        Assert.Equal((EventType.Registry, "RegQueryValue", @"\REGISTRY\MACHINE\SOFTWARE\Report\Path", "NOT_FOUND", 1.5),
            (registry.Type, registry.Operation, registry.Path, registry.Result, registry.Duration));
        Assert.Equal(("RegOpenKey", @"\REGISTRY\USER", "ACCESS_DENIED"), (denied.Operation, denied.Path, denied.Result));
        // A status with no known name falls back to "ERROR 0x" followed by eight upper-case hex
        // digits.
        Assert.Equal("ERROR 0xC0000001", SystemEventMapper.StatusText(unchecked((int)0xC0000001)));
    }

    [Fact]
    public void ProcessAndNetworkEvents_AreChargedToTheirSubject_WithExitStatusAndDestination()
    {
        // The event is logged under pid 4, but the result is charged to the payload's ProcessID
        // 4242, and ImageFileName becomes the Path.
        var started = SystemEventMapper.Map(Kernel("Process", "Start", 4, ("ProcessID", 4242), ("ParentID", 4), ("ImageFileName", "report.exe")))!;
        // A non-zero ExitStatus gives "FAILED (exit code 3)", while an ExitStatus of 0 on the next
        // line gives SUCCESS.
        var failed = SystemEventMapper.Map(Kernel("Process", "Stop", 4, ("ProcessID", 4242), ("ExitStatus", 3)))!;
        var ended = SystemEventMapper.Map(Kernel("Process", "Stop", 4, ("ProcessID", 4242), ("ExitStatus", 0)))!;
        // The event's own pid is -1, so the PID field (977) supplies the process. The expected
        // Path is "saddr:sport -> daddr:dport", with IPv6 addresses unbracketed, as in
        // "::1:50123".
        var connect = SystemEventMapper.Map(Kernel("TcpIp", "ConnectIPV6", -1,
            ("PID", 977), ("daddr", IPAddress.IPv6Loopback), ("saddr", IPAddress.IPv6Loopback), ("dport", 443), ("sport", 50123)))!;
        var udp = SystemEventMapper.Map(Kernel("UdpIp", "Recv", 977, ("PID", 977), ("daddr", IPAddress.Loopback), ("dport", 53)))!;

        Assert.Equal((EventType.Process, "ProcessStart", 4242, "report.exe", "SUCCESS"),
            (started.Type, started.Operation, started.ProcessId, started.Path, started.Result));
        Assert.Contains("ParentID=4", started.Details);
        Assert.Equal(("ProcessStop", 4242, "FAILED (exit code 3)"), (failed.Operation, failed.ProcessId, failed.Result));
        Assert.Equal("SUCCESS", ended.Result);
        Assert.Equal((EventType.Network, "TcpConnect", 977, "::1", 443, "::1:50123 -> ::1:443"),
            (connect.Type, connect.Operation, connect.ProcessId, connect.DestinationIP, connect.DestinationPort, connect.Path));
        Assert.Equal(("UdpReceive", "127.0.0.1", 53), (udp.Operation, udp.DestinationIP, udp.DestinationPort));
    }

    [Fact]
    public void RundownAndBookkeepingEvents_AreNotShown_AndUserModeEventsAreTypedByTheirProvider()
    {
        // The rundown opcodes DCStart and FileRundown, the bookkeeping TCPCopy and the unmapped
        // PageFault task all give null.
        Assert.Null(SystemEventMapper.Map(Kernel("Process", "DCStart", 4, ("ProcessID", 4))));
        Assert.Null(SystemEventMapper.Map(Kernel("FileIO", "FileRundown", 4, ("FileName", @"C:\a"))));
        Assert.Null(SystemEventMapper.Map(Kernel("TcpIp", "TCPCopy", 4)));
        Assert.Null(SystemEventMapper.Map(Kernel("PageFault", "HardFault", 4)));

        // Each user-mode event gets a fresh random provider Guid, so only the provider name can
        // decide its type.
        RawEtwEvent UserMode(string provider, string? task, string? opcode) => new(Guid.NewGuid(), provider, 3008, task, opcode,
            DateTime.Now, 977, "report", new Dictionary<string, object?> { ["QueryName"] = "example.org" });
        var dns = SystemEventMapper.Map(UserMode("Microsoft-Windows-DNS-Client", "DnsQuery", "Stop"))!;
        // With no task or opcode, the operation falls back to "Event" plus the event id, giving
        // "Event3008".
        var wmi = SystemEventMapper.Map(UserMode("Microsoft-Windows-WMI-Activity", null, null))!;

        // The DNS provider maps to Network, its operation is task/opcode, and its Details are
        // name=value pairs.
        Assert.Equal((EventType.Network, "DnsQuery/Stop", "QueryName=example.org"), (dns.Type, dns.Operation, dns.Details));
        Assert.Equal((EventType.Process, "Event3008"), (wmi.Type, wmi.Operation));
    }

    [Fact]
    public async Task Capture_SkipsTheCapturingProcessItsOwnEvents_OnlyWhenTheProfileSaysSo()
    {
        var watched = Directory.CreateTempSubdirectory("etw-watched-").FullName;
        // The variable is set for the whole process and never reset, so later tests in the same
        // process see this folder too.
        Environment.SetEnvironmentVariable("ETW_WATCHED_FOLDER", watched);
        async Task<List<SystemEvent>> CaptureAsync(bool skipOwn, string name)
        {
            var events = new List<SystemEvent>();
            await using var engine = new WindowsDynamicCaptureEngine(Logger);
            // The list is locked here and when it is copied below, because the handler may run on
            // another thread.
            engine.EventCaptured += e => { lock (events) events.Add(e); };
            await engine.StartAsync(new SessionProfile
            {
                Name = "test",
                KernelProviders = new KernelProviderConfig { FileSystem = true },
                SkipOwnProcessEvents = skipOwn,
            }, CancellationToken.None);
            // This file is written by the test process itself, so its events carry
            // Environment.ProcessId.
            await File.WriteAllTextAsync(Path.Combine(watched, name + "-own.txt"), "own");
            // The child shell writes its file under a different pid, so that event must survive
            // even when own-process events are skipped.
            using (var sh = Process.Start("sh", new[] { "-c", $"echo child > '{Path.Combine(watched, name + "-child.txt")}'" })) await sh.WaitForExitAsync();
            // The pause gives the capture time to deliver pending events before stopping.
            await Task.Delay(500);
            await engine.StopAsync(CancellationToken.None);
            Assert.True(engine.GetEvidenceSnapshot().TotalEvents > 0);
            lock (events) return events.ToList();
        }

        var skipping = await CaptureAsync(true, "skip");
        var keeping = await CaptureAsync(false, "keep");

        Assert.Contains(skipping, e => e.Path!.EndsWith("skip-child.txt") && e.Operation == "CreateFile");
        Assert.DoesNotContain(skipping, e => e.ProcessId == Environment.ProcessId);
        Assert.Contains(keeping, e => e.Path!.EndsWith("keep-own.txt") && e.ProcessId == Environment.ProcessId);
    }

    /// <summary>
    /// Every provider is estimated at the same rate, which keeps the rate-cap arithmetic
    /// predictable.
    /// </summary>
    private sealed class FixedCost(double eventsPerSecond) : IProviderCostCatalog
    {
        public double EstimateEventsPerSecond(ProviderSpec provider) => eventsPerSecond;
    }

    [Fact]
    public async Task EnablingAProvider_PastTheProviderCapOrTheRateCap_ThrowsBudgetExceeded()
    {
        // Each n gives a distinct Guid and name, with every match-any keyword bit set.
        ProviderSpec Spec(int n) => new(new Guid(n, 0, 0, new byte[8]), $"Provider{n}", ulong.MaxValue, KeywordsAll: 0, Level: TraceEventLevel.Informational);
        await using var engine = new WindowsDynamicCaptureEngine(Logger, new BudgetCaps(MaxProviders: 2));
        // At 100 events/s each, two providers total 200, which fits under the cap of 250. A third
        // would make 300 and is refused, and the reason names that 300.
        await using var costly = new WindowsDynamicCaptureEngine(Logger, new BudgetCaps(MaxProviders: 10, MaxEventsPerSecond: 250), new FixedCost(100));
        await engine.StartAsync(new SessionProfile { Name = "empty" }, CancellationToken.None);
        await costly.StartAsync(new SessionProfile { Name = "empty" }, CancellationToken.None);

        await engine.EnableProviderAsync(Spec(1), CancellationToken.None);
        await engine.EnableProviderAsync(Spec(2), CancellationToken.None);
        // The same Guid with a new level replaces the existing entry, so the count stays at 2 and
        // Provider2 ends at Verbose.
        await engine.EnableProviderAsync(Spec(2) with { Level = TraceEventLevel.Verbose }, CancellationToken.None); // re-enabling takes no slot
        var overCap = await Assert.ThrowsAsync<BudgetExceededException>(() => engine.EnableProviderAsync(Spec(3), CancellationToken.None));
        // Disabling Provider1 frees a slot, so Spec(3), refused above, now succeeds.
        await engine.DisableProviderAsync(Spec(1).Guid, CancellationToken.None);
        await engine.EnableProviderAsync(Spec(3), CancellationToken.None);
        await costly.EnableProviderAsync(Spec(1), CancellationToken.None);
        await costly.EnableProviderAsync(Spec(2), CancellationToken.None);
        var overRate = await Assert.ThrowsAsync<BudgetExceededException>(() => costly.EnableProviderAsync(Spec(3), CancellationToken.None));

        Assert.Contains("provider cap 2", overCap.Reason);
        // The names are sorted before comparing, so the assertion does not depend on the engine's
        // ordering.
        Assert.Equal(new[] { "Provider2", "Provider3" }, engine.GetEnabledProviders().Select(p => p.Name).OrderBy(n => n));
        Assert.Equal(TraceEventLevel.Verbose, engine.GetEnabledProviders().Single(p => p.Name == "Provider2").Level);
        Assert.Contains("300", overRate.Reason);
        Assert.Equal(2, costly.GetEnabledProviders().Count);
    }
}
