using System.Windows;

namespace CyviLia.App.Services;

/// <summary>
/// Shows the view model's messages as message boxes, on the window thread.
/// </summary>
public sealed class WpfUserNotificationService : IUserNotificationService
{
    public void Show(string title, string message, UserNotificationLevel level)
    {
        var image = level switch
        {
            UserNotificationLevel.Error => MessageBoxImage.Error,
            UserNotificationLevel.Warning => MessageBoxImage.Warning,
            _ => MessageBoxImage.Information
        };
        System.Windows.Application.Current.Dispatcher.Invoke(() => MessageBox.Show(message, title, MessageBoxButton.OK, image));
    }
}
