namespace CyviLia.App.Models;

/// <summary>
/// The agent's own settings: the ports of the two phone apps, the POS folder, the name the waiter app
/// shows and the waiter permissions.
/// </summary>
public sealed class LocalServiceSettings
{
    public int MobileAgentPort { get; set; } = 5080;

    public int WaiterAgentPort { get; set; } = 5081;

    public string SambaPosDirectory { get; set; } = string.Empty;

    public string WaiterAgentName { get; set; } = string.Empty;

    public WaiterAgentPermissions WaiterAgentPermissions { get; set; } = new();
}
