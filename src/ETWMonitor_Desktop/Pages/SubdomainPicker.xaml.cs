/*
 * Page for choosing a subdomain, backed by a SubdomainPickerViewModel built in the constructor
 * from the injected service and logger. Each time the page appears, it asks that view model to
 * load the subdomains.
 */
using ETWMonitor_Desktop.Services;
using EtwMonitor.Desktop.Services;
using Microsoft.Extensions.Logging;

namespace ETWMonitor_Desktop.Pages;

public partial class SubdomainPickerPage : ContentPage
{
    private readonly SubdomainSelectionService _subdomainService;
    private readonly ISubdomainContext _subdomainContext;
    private readonly ILogger<SubdomainPickerPage> _logger;

    public SubdomainPickerPage(
        SubdomainSelectionService subdomainService, 
        ISubdomainContext subdomainContext, 
        ILogger<SubdomainPickerPage> logger)
    {
        InitializeComponent();
        _subdomainService = subdomainService;
        _subdomainContext = subdomainContext;
        _logger = logger;
        BindingContext = new SubdomainPickerViewModel(subdomainService, logger);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The type check means nothing loads if BindingContext has been replaced with a different
        // object.
        if (BindingContext is SubdomainPickerViewModel vm)
        {
            await vm.LoadSubdomainsAsync();
        }
    }
}
