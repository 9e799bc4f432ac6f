namespace CyviLia.App.Services;

/// <summary>
/// The agent's licence data folder. The window creates it and hands it to the view model; no job of
/// the agent calls it yet.
/// </summary>
public sealed class AgentLicenseService
{
    private readonly string _dataDirectory;

    public AgentLicenseService(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
    }
}
