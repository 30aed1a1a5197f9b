/*
 * Backs the Blazor page routed at /settings with one private flag.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using ETWMonitor.Services;

namespace EtwMonitor.Desktop.Components.Pages
{
    [Route("/settings")]
    public partial class Settings : ComponentBase
    {
        /// <summary>
        /// Starts false, since no initializer sets it.
        /// </summary>
        private bool _showUserApiKey;
    }
}
