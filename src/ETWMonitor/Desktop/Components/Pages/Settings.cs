using Microsoft.AspNetCore.Components;
using MudBlazor;
using ETWMonitor.Services;

namespace EtwMonitor.Desktop.Components.Pages
{
    [Route("/settings")]
    public partial class Settings : ComponentBase
    {
        private bool _isCloudConnected;
        private bool _isConnecting;
        private bool _isSavingByok;
        private bool _showUserApiKey;
        private bool _showByokSetup;
        /// <summary>
        /// Quota and subscription stay null until assigned, so readers must allow for null.
        /// </summary>
        private QuotaInfo? _cloudQuotaInfo = null;
        private SubscriptionStatus? _subscriptionStatus = null;
    }
}
