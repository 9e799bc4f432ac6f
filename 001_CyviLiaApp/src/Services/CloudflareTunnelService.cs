namespace CyviLia.App.Services;

/// <summary>
/// The tunnel that would publish the mobile service outside the local network. The window creates it
/// and hands it to the view model; no job of the agent calls it yet.
/// </summary>
public sealed class CloudflareTunnelService
{
}
