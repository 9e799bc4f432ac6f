namespace CyviLia.App.Services;

public interface ILocalApiServerService
{
    bool IsRunning { get; }

    /// <summary>
    /// Raised after every start and stop, possibly from a server thread.
    /// </summary>
    event EventHandler? StateChanged;

    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync();
}
