using ETDucky.Core.Models;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// The local monitoring session shared by the layout's monitoring control, the Events page, the
/// AI insights and the chat: starts and stops the capture and holds the events it captured.
/// Thread-safe; every list it hands out is a copy.
/// </summary>
public class MonitorStateService
{
    /// <summary>Oldest events are dropped past this many.</summary>
    private const int MaxBufferedEvents = 100_000;

    private readonly object _lock = new();
    private readonly List<SystemEvent> _events = new();
    private int _totalEvents;
    private DateTime? _startedUtc;
    private DateTime? _stoppedUtc;

    public bool IsMonitoring { get; private set; }

    public Task StartMonitoringAsync()
    {
        lock (_lock)
        {
            if (IsMonitoring) return Task.CompletedTask;
            _events.Clear();
            _totalEvents = 0;
            _startedUtc = DateTime.UtcNow;
            _stoppedUtc = null;
            IsMonitoring = true;
        }
        return Task.CompletedTask;
    }

    public Task StopMonitoringAsync()
    {
        lock (_lock)
        {
            if (!IsMonitoring) return Task.CompletedTask;
            IsMonitoring = false;
            _stoppedUtc = DateTime.UtcNow;
        }
        return Task.CompletedTask;
    }

    private void OnEventCaptured(SystemEvent evt)
    {
        lock (_lock)
        {
            if (!IsMonitoring) return;
            if (_events.Count == MaxBufferedEvents) _events.RemoveAt(0);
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
                    Result = IsMonitoring ? "SUCCESS" : "STOPPED",
                    Details = $"Monitoring {state}; {_totalEvents} events captured, {_events.Count} held.",
                },
            };
        }
    }
}

public record MonitorStatistics(int TotalEvents, double EventsPerSecond);
