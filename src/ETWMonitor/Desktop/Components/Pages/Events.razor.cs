/*
 * Shows captured system events from MonitorStateService as a filtered, sorted list that is paged
 * in memory. LoadEventsAsync fetches as many events as the statistics report, runs ApplyFilters,
 * clamps the current page and slices a 100-event page into _displayEvents. ApplyFiltersAndRefresh
 * repeats the filter-and-slice step on the cached list without fetching again. A threading timer
 * is created stopped in OnInitializedAsync, and OnAfterRender sets it to tick every 500 ms while
 * _autoRefresh is on. Each tick reloads through InvokeAsync, and the _isLoading flag keeps loads
 * from overlapping.
 */
using Microsoft.AspNetCore.Components;
using EtwMonitor.Desktop.Services;
using ETDucky.Core.Models;

namespace EtwMonitor.Desktop.Components.Pages;

[Route("/events")]
public partial class Events : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Provides both the total event count and the captured events that LoadEventsAsync reads on
    /// every load.
    /// </summary>
    [Inject] private MonitorStateService MonitorState { get; set; } = default!;

    // Filter state - default to all checked (shows all events)
    private bool _filterFileSystem = true;
    private bool _filterRegistry = true;
    private bool _filterProcess = true;
    private bool _filterNetwork = true;
    /// <summary>
    /// Matched case-insensitively against Path, Operation, ProcessName and Details; an empty value
    /// disables the text search.
    /// </summary>
    private string _searchText = string.Empty;

    // Auto-refresh
    private System.Threading.Timer? _refreshTimer;
    /// <summary>
    /// Read by the timer callback and by OnAfterRender after every render, so changing it decides
    /// whether the timer keeps running.
    /// </summary>
    private bool _autoRefresh = true; // Default: on
    /// <summary>
    /// Guards against overlapping loads: LoadEventsAsync sets it and clears it in finally, and
    /// timer ticks that arrive while it is set do nothing.
    /// </summary>
    private bool _isLoading = false;

    // Pagination - using query-based approach
    private int _currentPage = 1;  // Start at page 1
    /// <summary>
    /// Page count is the ceiling of filtered count over this size; for example, 250 matching events
    /// give 3 pages, and page 3 holds 50.
    /// </summary>
    private int _pageSize = 100;  // Show 100 events per page
    private int _totalPages = 1;
    /// <summary>
    /// Set from the statistics count, while _totalEventsLoaded records how many events
    /// GetCapturedEvents actually returned.
    /// </summary>
    private int _totalEventsAvailable = 0;
    private int _totalEventsLoaded = 0;
    /// <summary>
    /// Bound to the jump input, and JumpToPage puts it back to the current page when it is out of
    /// range.
    /// </summary>
    private int _jumpToPage = 1;  // Track page number for jump input

    // Cache loaded events and filtered results to avoid re-fetching and re-filtering
    private List<SystemEvent> _displayEvents = new();  // Currently displayed events (paginated)
    /// <summary>
    /// Replaced as a whole on each database load and reused by ApplyFiltersAndRefresh, which does
    /// not query again.
    /// </summary>
    private List<SystemEvent> _allEvents = new();      // All loaded events from database
    private List<SystemEvent> _filteredEvents = new(); // Filtered events (matching current filters)

    // Advanced filters
    private bool _showAdvancedFilter = false;
    /// <summary>
    /// Process name, operation and path accept comma-separated lists, while the result filter is
    /// treated as one substring.
    /// </summary>
    private string _filterProcessName = "";
    private string _filterOperation = "";
    private string _filterPath = "";
    private string _filterResult = "";
    /// <summary>
    /// Only a positive value filters events; null, zero and negative values are ignored by
    /// ApplyFilters.
    /// </summary>
    private int? _filterPid = null;

    // Sort
    private string _sortColumn = "Time";
    private bool _sortDescending = true;

    // Details Dialog
    private bool _showDetailsDialog = false;
    private SystemEvent? _selectedEvent = null;

    // Field Legend Dialog
    private bool _showFieldLegendDialog = false;

    /// <summary>
    /// The timer is created with an infinite due time and period, so it cannot fire until
    /// OnAfterRender starts it. Its callback runs on a thread-pool thread, so it switches to the
    /// renderer through InvokeAsync before loading and rendering.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Set up timer BEFORE loading (so it can run even if this throws)
        _refreshTimer = new System.Threading.Timer(async _ =>
        {
            // CRITICAL: Only refresh if autoRefresh is enabled
            if (_autoRefresh && !_isLoading)
            {
                await InvokeAsync(async () =>
                {
                    await LoadEventsAsync();
                    StateHasChanged();
                });
            }
        }, null, Timeout.Infinite, Timeout.Infinite); // START STOPPED
        
        // Initial load
        await LoadEventsAsync();
    }
    
    /// <summary>
    /// Runs after every render, and each Change(500, 500) call restarts the 500 ms countdown, so
    /// the timer always follows the current _autoRefresh value.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        // Start timer after first render AND after checkbox binding is set
        if (_autoRefresh)
        {
            // Let initial load complete before starting timer
            _refreshTimer?.Change(500, 500);
        }
        else
        {
            _refreshTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Returns at once if a load is already running, so a caller's earlier change to page or sort
    /// takes effect on the next load. An exception ends the load silently, and _isLoading is still
    /// cleared so later loads can run.
    /// </summary>
    private async Task LoadEventsAsync()
    {
        if (_isLoading) return;
        
        try
        {
            _isLoading = true;
            
            // DON'T call StateHasChanged here - causes flicker!
            
            // Query database in background
            await Task.Run(() =>
            {
                // Query the database for events
                var totalCount = MonitorState?.GetStatistics().TotalEvents ?? 0;
                // Requests exactly the reported total; if MonitorState is null, the count is 0 and
                // the list is empty.
                var allEvents = MonitorState?.GetCapturedEvents(totalCount) ?? new List<SystemEvent>();
                
                // Only update if data changed
                var dataChanged = _allEvents.Count != allEvents.Count || _totalEventsAvailable != totalCount;
                
                // Cache all loaded events
                _allEvents = allEvents;
                _totalEventsAvailable = totalCount;
                _totalEventsLoaded = allEvents.Count;
                
                // Apply filters
                _filteredEvents = ApplyFilters(_allEvents);
                // A change in count or total counts as a data change, so the display is replaced
                // even when the visible page compares equal.
                var filteredCount = _filteredEvents.Count;
                
                // Calculate pagination
                _totalPages = (int)Math.Ceiling((double)filteredCount / _pageSize);
                // Keeps the page in range; for example, page 5 with 120 matches gives 2 pages and
                // becomes page 2. With no matches, _totalPages is 0, and Max(1, 0) keeps page 1.
                _currentPage = Math.Min(_currentPage, Math.Max(1, _totalPages));
                
                // Page 3 skips (3 - 1) * 100 = 200 events.
                var skip = (_currentPage - 1) * _pageSize;
                var displayEvents = _filteredEvents.Skip(skip).Take(_pageSize).ToList();
                
                // Only update display if something actually changed
                if (dataChanged || !displayEvents.SequenceEqual(_displayEvents))
                {
                    // Otherwise the old list is kept, as compared by SequenceEqual using
                    // SystemEvent's default equality.
                    _displayEvents = displayEvents;
                    
                    // Blazor will auto-render with new data on next render cycle
                }
            });
        }
        catch (Exception)
        {
            // Exception details intentionally not logged
        }
        finally
        {
            _isLoading = false;
        }
    }
    
    /// <summary>
    /// Filters, clamps and slices synchronously from _allEvents, then schedules a render through
    /// InvokeAsync without awaiting it.
    /// </summary>
    private void ApplyFiltersAndRefresh()
    {
        // Immediate refresh after filter change (doesn't wait for timer)
        _filteredEvents = ApplyFilters(_allEvents);
        _totalPages = (int)Math.Ceiling((double)_filteredEvents.Count / _pageSize);
        _currentPage = Math.Min(_currentPage, Math.Max(1, _totalPages));
        
        var skip = (_currentPage - 1) * _pageSize;
        _displayEvents = _filteredEvents.Skip(skip).Take(_pageSize).ToList();
        
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Builds a lazy LINQ chain in which each active filter narrows the result (AND). Entries
    /// inside one comma-separated field are ORed together. An empty input gives an empty list.
    /// </summary>
    private List<SystemEvent> ApplyFilters(List<SystemEvent> events)
    {
        IEnumerable<SystemEvent> filteredEvents = events.AsEnumerable();

        // Event type filter - if ANY checkbox is checked, filter by those types
        var selectedTypes = new List<EventType>();
        if (_filterFileSystem) selectedTypes.Add(EventType.FileSystem);
        if (_filterRegistry) selectedTypes.Add(EventType.Registry);
        if (_filterProcess) selectedTypes.Add(EventType.Process);
        if (_filterNetwork) selectedTypes.Add(EventType.Network);
        
        // When no type is checked, no type filter is applied, so all four unchecked shows the same
        // as all four checked.
        if (selectedTypes.Any())
        {
            filteredEvents = filteredEvents.Where(e => selectedTypes.Contains(e.Type));
        }
        // If no types selected, show ALL events (no type filtering)

        // Text search filter
        if (!string.IsNullOrEmpty(_searchText))
        {
            var searchLower = _searchText.ToLowerInvariant();
            // A null field counts as no match, and an event passes if any of the four fields
            // contains the text.
            filteredEvents = filteredEvents.Where(e =>
                (e.Path?.Contains(searchLower, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (e.Operation?.Contains(searchLower, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (e.ProcessName?.Contains(searchLower, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (e.Details?.Contains(searchLower, StringComparison.OrdinalIgnoreCase) ?? false)
            );
        }

        // Advanced filters
        if (!string.IsNullOrEmpty(_filterProcessName))
        {
            // For example, "chrome, explorer," becomes ["chrome", "explorer"], and an event passes
            // if its process name contains either one. Input made only of commas and spaces gives
            // an empty list and no filter.
            var processNames = _filterProcessName.Split(',').Select(pn => pn.Trim()).Where(pn => !string.IsNullOrEmpty(pn)).ToList();
            if (processNames.Any())
            {
                filteredEvents = filteredEvents.Where(e =>
                    !string.IsNullOrEmpty(e.ProcessName) &&
                    processNames.Any(pn => e.ProcessName!.Contains(pn, StringComparison.OrdinalIgnoreCase)));
            }
        }

        // Same split-and-contains rule as the process name filter, applied to Operation.
        if (!string.IsNullOrEmpty(_filterOperation))
        {
            var operations = _filterOperation.Split(',').Select(op => op.Trim()).Where(op => !string.IsNullOrEmpty(op)).ToList();
            if (operations.Any())
            {
                filteredEvents = filteredEvents.Where(e =>
                    !string.IsNullOrEmpty(e.Operation) &&
                    operations.Any(op => e.Operation!.Contains(op, StringComparison.OrdinalIgnoreCase)));
            }
        }

        // Same split-and-contains rule, applied to Path; events with an empty path are excluded
        // once this filter is active.
        if (!string.IsNullOrEmpty(_filterPath))
        {
            var paths = _filterPath.Split(',').Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)).ToList();
            if (paths.Any())
            {
                filteredEvents = filteredEvents.Where(e =>
                    !string.IsNullOrEmpty(e.Path) &&
                    paths.Any(p => e.Path!.Contains(p, StringComparison.OrdinalIgnoreCase)));
            }
        }

        if (!string.IsNullOrEmpty(_filterResult))
        {
            filteredEvents = filteredEvents.Where(e =>
                e.Result?.Contains(_filterResult, StringComparison.OrdinalIgnoreCase) ?? false);
        }

        if (_filterPid.HasValue && _filterPid > 0)
        {
            filteredEvents = filteredEvents.Where(e => e.ProcessId == _filterPid.Value);
        }

        // Sorting
        filteredEvents = _sortColumn switch
        {
            "Time" => _sortDescending ? filteredEvents.OrderByDescending(e => e.Timestamp) : filteredEvents.OrderBy(e => e.Timestamp),
            "Type" => _sortDescending ? filteredEvents.OrderByDescending(e => e.Type) : filteredEvents.OrderBy(e => e.Type),
            "Process" => _sortDescending ? filteredEvents.OrderByDescending(e => e.ProcessName ?? "") : filteredEvents.OrderBy(e => e.ProcessName ?? ""),
            "PID" => _sortDescending ? filteredEvents.OrderByDescending(e => e.ProcessId) : filteredEvents.OrderBy(e => e.ProcessId),
            "Operation" => _sortDescending ? filteredEvents.OrderByDescending(e => e.Operation) : filteredEvents.OrderBy(e => e.Operation),
            _ => filteredEvents.OrderByDescending(e => e.Timestamp)
        };

        // Materializes the sequence here, so the lambdas that capture the filter fields run now
        // and not after those fields change. Any unknown sort column falls back to newest-first by
        // time.
        return filteredEvents.ToList();
    }

    /// <summary>
    /// Stops the timer while it resets to page 1 and reloads from the database. It restarts the
    /// timer after a 100 ms delay, but only if auto-refresh was on beforehand.
    /// </summary>
    private async Task ApplyAdvancedFilters()
    {
        // Store original auto-refresh state
        bool wasAutoRefreshEnabled = _autoRefresh;
        
        // Temporarily disable auto-refresh to prevent race condition
        if (_autoRefresh)
        {
            _autoRefresh = false;
            _refreshTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
        
        try
        {
            _currentPage = 1; // Reset to first page when applying filters
            await LoadEventsAsync();
            StateHasChanged();
        }
        finally
        {
            // Re-enable auto-refresh if it was on
            if (wasAutoRefreshEnabled)
            {
                await Task.Delay(100); // Small delay to ensure filter is fully applied
                _autoRefresh = true;
                _refreshTimer?.Change(500, 500); // Resume refresh
            }
        }
    }

    private async Task RefreshData()
    {
        await LoadEventsAsync();
    }

    /// <summary>
    /// Empties only the visible page and leaves _allEvents and _filteredEvents alone. The next load
    /// then finds the page differs from the empty list and fills it again.
    /// </summary>
    private async Task ClearAllEvents()
    {
        _displayEvents.Clear();
        _currentPage = 1;
        StateHasChanged();
    }

    /// <summary>
    /// The requested page is clamped inside LoadEventsAsync, so a page past the end shows the last
    /// page.
    /// </summary>
    private async Task ChangePage(int page)
    {
        _currentPage = page;
        await LoadEventsAsync();
    }
    
    private async Task JumpToPage()
    {
        // Valid range is 1 to _totalPages; for example, with 3 pages, an entry of 5 is replaced by
        // the current page number.
        if (_jumpToPage >= 1 && _jumpToPage <= _totalPages)
        {
            await ChangePage(_jumpToPage);
        }
        else
        {
            // Reset to current page if invalid
            _jumpToPage = _currentPage;
        }
    }

    /// <summary>
    /// Clicking the active column flips its direction, while a new column starts descending. The
    /// reload runs fire-and-forget.
    /// </summary>
    private void ToggleSort(string column)
    {
        if (_sortColumn == column)
        {
            _sortDescending = !_sortDescending;
        }
        else
        {
            _sortColumn = column;
            _sortDescending = true;
        }
        _ = LoadEventsAsync();
    }

    /// <summary>
    /// Only the active sort column gets an arrow: down for descending, up for ascending.
    /// </summary>
    private string GetSortIcon(string column)
    {
        if (_sortColumn != column) return "";
        return _sortDescending ? "▼" : "▲";
    }

    private void ShowEventDetails(SystemEvent evt)
    {
        _selectedEvent = evt;
        _showDetailsDialog = true;
        StateHasChanged();
    }

    private MudBlazor.Color GetEventTypeColor(EventType type)
    {
        return type switch
        {
            EventType.FileSystem => MudBlazor.Color.Primary,
            EventType.Registry => MudBlazor.Color.Secondary,
            EventType.Process => MudBlazor.Color.Success,
            EventType.Network => MudBlazor.Color.Info,
            _ => MudBlazor.Color.Default
        };
    }

    /// <summary>
    /// Checks run in order, so a result containing both SUCCESS and ERROR is colored as success.
    /// </summary>
    private MudBlazor.Color GetResultColor(string result)
    {
        if (string.IsNullOrEmpty(result)) return MudBlazor.Color.Default;
        if (result.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase)) 
            return MudBlazor.Color.Success;
        if (result.Contains("ERROR", StringComparison.OrdinalIgnoreCase) || 
            result.Contains("FAIL", StringComparison.OrdinalIgnoreCase))
            return MudBlazor.Color.Error;
        if (result.Contains("WARN", StringComparison.OrdinalIgnoreCase))
            return MudBlazor.Color.Warning;
        return MudBlazor.Color.Default;
    }
    
    // Helper methods for UI display
    private bool AllFiltersSelected() => 
        _filterFileSystem && _filterRegistry && _filterProcess && _filterNetwork;
    
    /// <summary>
    /// Any PID value counts here, including 0, whereas ApplyFilters applies only positive PIDs.
    /// </summary>
    private bool HasAdvancedFilters() => 
        !string.IsNullOrEmpty(_filterProcessName) || 
        !string.IsNullOrEmpty(_filterOperation) ||
        !string.IsNullOrEmpty(_filterPath) ||
        !string.IsNullOrEmpty(_filterResult) ||
        _filterPid.HasValue;
    
    private string GetAutoRefreshLabel()
    {
        return _autoRefresh ? "Auto-refresh (0.5s)" : "Auto-refresh";
    }

    /// <summary>
    /// Starts or stops the timer immediately; the render that follows runs OnAfterRender, which
    /// applies the same state again.
    /// </summary>
    private void ToggleAutoRefresh(bool value)
    {
        _autoRefresh = value;
        if (_autoRefresh)
        {
            // Restart timer with current settings
            _refreshTimer?.Change(500, 500); // 0.5 second
        }
        else
        {
            // Stop timer
            _refreshTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
        StateHasChanged();
    }

    private void ShowFieldLegend()
    {
        _showFieldLegendDialog = true;
        StateHasChanged();
    }

    /// <summary>
    /// Releases the timer so no further ticks are scheduled after the page is removed.
    /// </summary>
    public void Dispose()
    {
        _refreshTimer?.Dispose();
    }
}
