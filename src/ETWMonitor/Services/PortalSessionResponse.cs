namespace ETWMonitor.Services;

/// <summary>
/// Response from creating a Stripe Portal session
/// </summary>
public record PortalSessionResponse(string Url);
