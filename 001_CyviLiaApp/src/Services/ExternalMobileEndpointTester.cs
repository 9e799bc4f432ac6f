namespace CyviLia.App.Services;

/// <summary>
/// Checks the mobile service's outside address. The window creates it and hands it to the view
/// model; no job of the agent calls it yet.
/// </summary>
public sealed class ExternalMobileEndpointTester
{
    private readonly IAgentLogService _logService;

    public ExternalMobileEndpointTester(IAgentLogService logService)
    {
        _logService = logService;
    }
}
