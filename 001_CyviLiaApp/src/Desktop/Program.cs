namespace CyviLia.App;

internal static class Program
{
    /// <summary>
    /// WPF hands the command line (such as --tray) to App.OnStartup.
    /// </summary>
    [STAThread]
    private static void Main() => new App().Run();
}
