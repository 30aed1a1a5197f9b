namespace EtwMonitor.Desktop.Services;

/// <summary>
/// The bring-your-own-key AI providers in use, held in memory only: Initialize takes the saved
/// provider settings and keeps the active provider one that is enabled and has a key (the first
/// such in the order Claude, ChatGPT, Copilot when the active one no longer is; none when none is).
/// </summary>
public class AIProviderService
{
    public string? ActiveProvider { get; private set; }

    public void Initialize(AIProviderSettings providers)
    {
        var usable = new (string Name, AIProviderConfig Config)[]
            {
                ("Claude", providers.Claude), ("ChatGPT", providers.ChatGPT), ("Copilot", providers.Copilot),
            }
            .Where(p => p.Config.Enabled && !string.IsNullOrWhiteSpace(p.Config.ApiKey))
            .Select(p => p.Name)
            .ToList();

        if (ActiveProvider == null || !usable.Contains(ActiveProvider))
            ActiveProvider = usable.FirstOrDefault();
    }
}
