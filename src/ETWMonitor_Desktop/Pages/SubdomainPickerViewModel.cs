/*
 * View model for a workspace picker. It loads subdomain summaries from SubdomainSelectionService
 * and keeps a full list, a search-filtered list and up to five recently used entries read from
 * Preferences, all exposed as change-notifying properties. Selecting an entry records its slug as
 * recent, saves the selection through the service and navigates back one Shell level. Filtering
 * and recents both draw from _allSubdomains, so they stay empty until LoadSubdomainsAsync has run.
 * Load and select failures are logged and surfaced through ErrorMessage.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System.ComponentModel;
using System.Windows.Input;
using EtwMonitor.Desktop.Services;
using Microsoft.Extensions.Logging;

namespace ETWMonitor_Desktop.Pages;

public class SubdomainPickerViewModel : INotifyPropertyChanged
{
    private readonly SubdomainSelectionService _subdomainService;
    private readonly ILogger<SubdomainPickerPage> _logger;
    
    /// <summary>
    /// The source for both the filtered and the recent lists; LoadSubdomainsAsync replaces it
    /// wholesale.
    /// </summary>
    private List<SubdomainSelectionService.SubdomainSummary> _allSubdomains = new();
    private List<SubdomainSelectionService.SubdomainSummary> _filteredSubdomains = new();
    private List<SubdomainSelectionService.SubdomainSummary> _recentSubdomains = new();
    
    private bool _isLoading;
    private string? _errorMessage;
    private string? _searchText;

    public event PropertyChangedEventHandler? PropertyChanged;

    public SubdomainPickerViewModel(
        SubdomainSelectionService subdomainService,
        ILogger<SubdomainPickerPage> logger)
    {
        _subdomainService = subdomainService;
        _logger = logger;

        // A bound parameter can be null; SelectSubdomainAsync returns early in that case.
        SelectSubdomainCommand = new Command<SubdomainSelectionService.SubdomainSummary>(async (subdomain) => await SelectSubdomainAsync(subdomain));
        SearchCommand = new Command<string>(OnSearchTextChanged);
    }

    public async Task LoadSubdomainsAsync()
    {
        IsLoading = true;
        // Setting this also notifies HasError, so a previous error is hidden while the retry runs.
        ErrorMessage = null;

        try
        {
            var subdomains = await _subdomainService.ListAsync();
            _allSubdomains = subdomains.ToList();

            // Load recent subdomains from preferences
            LoadRecentSubdomains();
            // Reapplies the current SearchText, so a search entered before a reload stays in
            // effect.
            UpdateFilteredList();

            _logger.LogInformation("[SubdomainPicker] Loaded {Count} subdomains", _allSubdomains.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SubdomainPicker] Failed to load subdomains");
            ErrorMessage = "Failed to load workspaces. Please try again.";
        }
        finally
        {
            // Runs on both success and failure, so the loading state never stays on.
            IsLoading = false;
        }
    }

    private void LoadRecentSubdomains()
    {
        // Filled into a new list that is set through RecentSubdomains, so bound views update.
        var recent = new List<SubdomainSelectionService.SubdomainSummary>();
        
        var recentSlugs = new List<string>();
        // Reads slots 0 to 4, most recent first. A missing key yields the empty default and is
        // skipped, and duplicate slugs keep only their first position.
        for (int i = 0; i < 5; i++)
        {
            var slug = Preferences.Get($"RecentSubdomain_{i}", "");
            if (!string.IsNullOrEmpty(slug) && !recentSlugs.Contains(slug))
            {
                recentSlugs.Add(slug);
            }
        }

        foreach (var slug in recentSlugs)
        {
            // Stored slugs with no match in the loaded list are dropped. For example, five stored
            // slugs where one workspace no longer exists give four recent entries.
            var subdomain = _allSubdomains.FirstOrDefault(s => s.Slug == slug);
            if (subdomain != null)
            {
                recent.Add(subdomain);
            }
        }

        RecentSubdomains = recent;
    }

    private void OnSearchTextChanged(string? searchText)
    {
        SearchText = searchText;
        UpdateFilteredList();
    }

    private void UpdateFilteredList()
    {
        // An empty or whitespace search shows everything as a new list instance, so bound views
        // see a changed value.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            FilteredSubdomains = new List<SubdomainSelectionService.SubdomainSummary>(_allSubdomains);
            return;
        }

        // Case-insensitive substring match on either DisplayName or Slug. For example, search
        // "Prod" matches slug "my-prod".
        var search = SearchText.ToLowerInvariant();
        FilteredSubdomains = _allSubdomains.Where(s => 
            s.DisplayName.ToLowerInvariant().Contains(search) || 
            s.Slug.ToLowerInvariant().Contains(search)
        ).ToList();
    }

    private async Task SelectSubdomainAsync(SubdomainSelectionService.SubdomainSummary? subdomain)
    {
        if (subdomain == null)
            return;

        try
        {
            // Save to recent subdomains
            SaveToRecent(subdomain.Slug);
            
            // Save selection
            await _subdomainService.SelectAsync(subdomain.Slug);
            
            _logger.LogInformation("[SubdomainPicker] Selected subdomain: {Slug}", subdomain.Slug);
            
            // Navigate to main app
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SubdomainPicker] Failed to select subdomain");
            ErrorMessage = "Failed to select workspace. Please try again.";
        }
    }

    private void SaveToRecent(string slug)
    {
        // Shift existing entries
        for (int i = 3; i >= 0; i--)
        {
            var oldSlug = Preferences.Get($"RecentSubdomain_{i}", "");
            if (!string.IsNullOrEmpty(oldSlug))
            {
                Preferences.Set($"RecentSubdomain_{i + 1}", oldSlug);
            }
        }
        
        // Add new slug at position 0
        Preferences.Set("RecentSubdomain_0", slug);
    }

    public List<SubdomainSelectionService.SubdomainSummary> FilteredSubdomains
    {
        get => _filteredSubdomains;
        set { _filteredSubdomains = value; OnPropertyChanged(); }
    }

    public List<SubdomainSelectionService.SubdomainSummary> RecentSubdomains
    {
        get => _recentSubdomains;
        // HasRecentSubdomains derives from this field, so it is notified too.
        set { _recentSubdomains = value; OnPropertyChanged(nameof(HasRecentSubdomains)); OnPropertyChanged(); }
    }

    public bool HasRecentSubdomains => _recentSubdomains.Count > 0;

    public bool IsLoading
    {
        get => _isLoading;
        set { _isLoading = value; OnPropertyChanged(); }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set { _errorMessage = value; OnPropertyChanged(nameof(HasError)); OnPropertyChanged(); }
    }

    /// <summary>
    /// True for any non-empty message. The ErrorMessage setter raises the notification for this
    /// property.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    public string? SearchText
    {
        get => _searchText;
        set { _searchText = value; OnPropertyChanged(); }
    }

    public ICommand SelectSubdomainCommand { get; }
    public ICommand SearchCommand { get; }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this without an
    /// argument.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
