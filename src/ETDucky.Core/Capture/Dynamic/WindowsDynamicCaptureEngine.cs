/*
 * Runs one ETW session at a time and lets user-mode providers be added or removed while it runs,
 * within provider-count and estimated-rate caps. A lock guards the session and the list of enabled
 * providers. The raw-event callback runs on the session's thread and writes only the Interlocked
 * total and a concurrent breakdown dictionary. StartAsync must come before enabling or disabling,
 * and StopAsync can be called repeatedly.
 */
using System.Collections.Concurrent;
using ETDucky.Core.Capture.Profiles;
using ETDucky.Core.Models;
using Serilog;

namespace ETDucky.Core.Capture.Dynamic;

/// <summary>
/// A real-time ETW capture whose user-mode providers can be enabled and disabled while it runs,
/// within a budget. Every raw event is counted by kind for the evidence snapshot, mapped to a
/// <see cref="SystemEvent"/> and handed to <see cref="EventCaptured"/>.
/// </summary>
public sealed class WindowsDynamicCaptureEngine : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly BudgetCaps _caps;
    private readonly IProviderCostCatalog? _costs;
    private readonly object _lock = new();
    private readonly List<ProviderSpec> _enabled = new();
    /// <summary>
    /// This is keyed by provider, event id, task and opcode; counts grow from the session thread
    /// while snapshots read them.
    /// </summary>
    private readonly ConcurrentDictionary<(string Provider, int EventId, string? Task, string? Opcode), long> _breakdown = new();
    private EtwSession? _session;
    private bool _skipOwnProcess;
    private long _totalEvents;

    public WindowsDynamicCaptureEngine(ILogger logger, BudgetCaps? caps = null, IProviderCostCatalog? costCatalog = null)
    {
        _logger = logger.ForContext<WindowsDynamicCaptureEngine>();
        _caps = caps ?? new BudgetCaps();
        _costs = costCatalog;
    }

    /// <summary>Raised on the session's thread for every event that maps to a <see cref="SystemEvent"/>.</summary>
    public event Action<SystemEvent>? EventCaptured;

    public Task StartAsync(SessionProfile profile, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_lock)
        {
            if (_session != null) throw new InvalidOperationException("The capture session is already running.");
            _skipOwnProcess = profile.SkipOwnProcessEvents;
            // The GUID suffix gives each session a distinct name, so two starts of the same
            // profile do not ask for the same session name.
            var session = EtwSession.Open($"ETDucky-{profile.Name}-{Guid.NewGuid():N}");
            try
            {
                // The kernel groups are enabled before the user-mode providers, as EtwSession
                // requires.
                session.EnableKernelProvider(profile.KernelProviders);
                foreach (var provider in profile.UserModeProviders.Providers)
                {
                    session.EnableProvider(provider);
                    _enabled.Add(provider);
                }
                session.Start(OnRawEvent);
            }
            catch
            {
                // A failed setup disposes the half-built session and clears the provider list,
                // which leaves the engine able to start again.
                session.Dispose();
                _enabled.Clear();
                throw;
            }
            _session = session;
        }
        _logger.Information("Capture session {Profile} started with {Count} user-mode providers", profile.Name, _enabled.Count);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        EtwSession? session;
        lock (_lock)
        {
            // The session is taken out under the lock but disposed outside it; a second call finds
            // null and does nothing.
            session = _session;
            _session = null;
            _enabled.Clear();
        }
        if (session != null)
        {
            session.Dispose();
            _logger.Information("Capture session stopped after {Count} events", Interlocked.Read(ref _totalEvents));
        }
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => new(StopAsync(CancellationToken.None));

    /// <summary>Enables one more user-mode provider; throws <see cref="BudgetExceededException"/> past the caps.</summary>
    public Task EnableProviderAsync(ProviderSpec provider, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_lock)
        {
            var session = _session ?? throw new InvalidOperationException("The capture session is not running.");
            // The provider being enabled is left out of the count, so re-enabling it replaces its
            // entry. With a cap of 16 and 16 others already enabled, a new provider is rejected,
            // but re-enabling one of the 16 is allowed.
            var others = _enabled.Where(p => p.Guid != provider.Guid).ToList();
            if (others.Count >= _caps.MaxProviders)
                throw new BudgetExceededException($"provider cap {_caps.MaxProviders} reached");
            if (_costs != null)
            {
                // The rate estimate sums the catalog's figure over every provider that would be
                // active, including the new one.
                var rate = others.Append(provider).Sum(_costs.EstimateEventsPerSecond);
                if (rate > _caps.MaxEventsPerSecond)
                    throw new BudgetExceededException($"estimated {rate:N0} events/s over the cap of {_caps.MaxEventsPerSecond:N0}");
            }
            // The session call comes before the list update, so if it throws, the recorded
            // providers stay unchanged.
            session.EnableProvider(provider);
            _enabled.RemoveAll(p => p.Guid == provider.Guid);
            _enabled.Add(provider);
        }
        return Task.CompletedTask;
    }

    public Task DisableProviderAsync(Guid providerGuid, CancellationToken ct)
    {
        lock (_lock)
        {
            // The session is told to disable a provider only when the engine had it recorded.
            if (_enabled.RemoveAll(p => p.Guid == providerGuid) > 0) _session?.DisableProvider(providerGuid);
        }
        return Task.CompletedTask;
    }

    public IReadOnlyList<ProviderSpec> GetEnabledProviders()
    {
        lock (_lock) return _enabled.ToList();
    }

    public BudgetCaps GetBudget() => _caps;

    public DynamicSessionSnapshot GetEvidenceSnapshot() => new(
        Interlocked.Read(ref _totalEvents),
        _breakdown.Select(b => new DynamicEventBucket(b.Key.Provider, b.Key.EventId, b.Key.Task, b.Key.Opcode, b.Value))
            .OrderByDescending(b => b.Count)
            .ToList());

    private void OnRawEvent(RawEtwEvent raw)
    {
        var evt = SystemEventMapper.Map(raw);
        // Events are filtered by the mapped process id when mapping succeeds, and by the raw id
        // otherwise. Filtered events are not counted anywhere.
        if (_skipOwnProcess && (evt?.ProcessId ?? raw.ProcessId) == Environment.ProcessId) return;
        Interlocked.Increment(ref _totalEvents);
        // Every event that passes the filter is counted here, including events that produce no
        // SystemEvent.
        _breakdown.AddOrUpdate((raw.ProviderName, raw.EventId, raw.TaskName, raw.OpcodeName), 1, (_, n) => n + 1);
        if (evt != null) EventCaptured?.Invoke(evt);
    }
}
