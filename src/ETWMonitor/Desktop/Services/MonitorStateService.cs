using ETDucky.Core.Capture.Dynamic;
using ETDucky.Core.Capture.Profiles;
using ETDucky.Core.Models;
using Microsoft.Diagnostics.Tracing;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// The local monitoring session shared by the layout's monitoring control, the Events page, the
/// AI insights and the chat: starts and stops the capture with the providers the settings enable
/// and holds the events it captured. Thread-safe; every list it hands out is a copy.
/// </summary>
public class MonitorStateService
{
    /// <summary>Past this many, the oldest tenth is dropped.</summary>
    private const int MaxBufferedEvents = 100_000;

    private readonly SettingsService _settingsService;
    private readonly ProviderAvailabilityService _providerAvailability;
    private readonly Serilog.ILogger _logger;
    private readonly SemaphoreSlim _startStop = new(1, 1);
    private readonly object _lock = new();
    private readonly List<SystemEvent> _events = new();
    private int _totalEvents;
    private DateTime? _startedUtc;
    private DateTime? _stoppedUtc;

    private WindowsDynamicCaptureEngine? _engine;

    public MonitorStateService(SettingsService settingsService, ProviderAvailabilityService providerAvailability, Serilog.ILogger logger)
    {
        _settingsService = settingsService;
        _providerAvailability = providerAvailability;
        _logger = logger;
    }

    public bool IsMonitoring { get; private set; }

    /// <summary>
    /// Starts a new capture with the providers enabled in the saved settings; the previous
    /// session's events are cleared. Throws when the session cannot be opened.
    /// </summary>
    public async Task StartMonitoringAsync()
    {
        await _startStop.WaitAsync();
        try
        {
            if (IsMonitoring) return;
            var engine = new WindowsDynamicCaptureEngine(_logger);
            engine.EventCaptured += OnEventCaptured;
            lock (_lock)
            {
                _events.Clear();
                _totalEvents = 0;
                _startedUtc = DateTime.UtcNow;
                _stoppedUtc = null;
                IsMonitoring = true;
            }
            try
            {
                await engine.StartAsync(BuildProfile(_settingsService.GetSettings().Monitoring), CancellationToken.None);
            }
            catch
            {
                lock (_lock) IsMonitoring = false;
                throw;
            }
            _engine = engine;
        }
        finally
        {
            _startStop.Release();
        }
    }

    public async Task StopMonitoringAsync()
    {
        await _startStop.WaitAsync();
        try
        {
            if (_engine is not { } engine) return;
            _engine = null;
            lock (_lock)
            {
                IsMonitoring = false;
                _stoppedUtc = DateTime.UtcNow;
            }
            await engine.DisposeAsync();
        }
        finally
        {
            _startStop.Release();
        }
    }

    private SessionProfile BuildProfile(MonitoringSettings m)
    {
        var p = m.Providers;
        // (availability name, enabled, keywords); the four .NET entries share one provider.
        var userMode = new (string Name, bool Enabled, ulong Keywords)[]
        {
            (".NET Runtime", p.EnableDotNetRuntime, 0x8), (".NET Exceptions", p.EnableDotNetExceptions, 0x8000),
            (".NET GC", p.EnableDotNetGC, 0x1), (".NET JIT", p.EnableDotNetJIT, 0x10),
            ("DNS Client", p.EnableDNSClient, ulong.MaxValue), ("WinHTTP", p.EnableWinHTTP, ulong.MaxValue),
            ("WinInet", p.EnableWinInet, ulong.MaxValue), ("Group Policy", p.EnableGroupPolicy, ulong.MaxValue),
            ("Windows Update", p.EnableWindowsUpdate, ulong.MaxValue), ("WMI", p.EnableWMI, ulong.MaxValue),
            ("Remote Desktop", p.EnableRDP, ulong.MaxValue), ("Windows Defender", p.EnableWindowsDefender, ulong.MaxValue),
            ("Firewall", p.EnableFirewall, ulong.MaxValue), ("LSASS", p.EnableLSASS, ulong.MaxValue),
            ("AppLocker", p.EnableAppLocker, ulong.MaxValue), ("USB", p.EnableUSB, ulong.MaxValue),
            ("WiFi", p.EnableWiFi, ulong.MaxValue), ("Bluetooth", p.EnableBluetooth, ulong.MaxValue),
            ("Storage", p.EnableStorage, ulong.MaxValue),
        };
        var providers = userMode
            .Where(u => u.Enabled)
            .GroupBy(u => _providerAvailability.GetProviderGuid(u.Name)!.Value)
            .Select(g => new ProviderSpec(g.Key, g.First().Name, g.Aggregate(0UL, (k, u) => k | u.Keywords), 0, TraceEventLevel.Informational))
            .ToList();
        return new SessionProfile
        {
            Name = "monitor",
            KernelProviders = new KernelProviderConfig
            {
                FileSystem = m.EnableFileSystem, Registry = m.EnableRegistry, Process = m.EnableProcess,
                Network = m.EnableNetwork, Memory = m.EnableMemory, Disk = m.EnableDisk, Thread = m.EnableThread,
                ImageLoad = m.EnableImageLoad, ContextSwitch = m.EnableContextSwitch, Power = m.EnablePower,
                SystemCall = m.EnableSystemCall,
            },
            UserModeProviders = new UserModeProviderConfig { Providers = providers },
            SkipOwnProcessEvents = m.SkipOwnProcessEvents,
        };
    }

    private void OnEventCaptured(SystemEvent evt)
    {
        lock (_lock)
        {
            if (!IsMonitoring) return;
            if (_events.Count == MaxBufferedEvents) _events.RemoveRange(0, MaxBufferedEvents / 10);
            _events.Add(evt);
            _totalEvents++;
        }
    }

    public MonitorStatistics GetStatistics()
    {
        lock (_lock)
        {
            var seconds = _startedUtc is { } started ? ((_stoppedUtc ?? DateTime.UtcNow) - started).TotalSeconds : 0;
            return new MonitorStatistics(_totalEvents, seconds > 0 ? _totalEvents / seconds : 0);
        }
    }

    /// <summary>The newest <paramref name="maxCount"/> events, oldest first.</summary>
    public List<SystemEvent> GetCapturedEvents(int maxCount = int.MaxValue)
    {
        lock (_lock)
        {
            var count = Math.Clamp(maxCount, 0, _events.Count);
            return _events.GetRange(_events.Count - count, count);
        }
    }

    public int GetCapturedEventsCount()
    {
        lock (_lock) return _events.Count;
    }

    /// <summary>
    /// Events about the monitor itself (whether it runs, since when, what it captured), put before
    /// the captured events so the AI knows the state of the capture it is shown.
    /// </summary>
    public List<SystemEvent> GenerateMetaEvents()
    {
        lock (_lock)
        {
            var state = IsMonitoring ? $"active since {_startedUtc:u}"
                : _startedUtc is null ? "never started" : $"stopped at {_stoppedUtc:u}";
            return new List<SystemEvent>
            {
                new()
                {
                    Timestamp = DateTime.Now,
                    Type = EventType.Process,
                    ProviderName = "ET Ducky Monitor",
                    ProcessName = "ET Ducky",
                    ProcessId = Environment.ProcessId,
                    Operation = "MonitorStatus",
                    Result = "SUCCESS", // the monitor's state is in Details: stopped is no failed operation
                    Details = $"Monitoring {state}; {_totalEvents} events captured, {_events.Count} held.",
                },
            };
        }
    }
}

public record MonitorStatistics(int TotalEvents, double EventsPerSecond);
