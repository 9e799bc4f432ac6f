/*
 * Declares a way to show the user a titled message at one of three levels.
 */
namespace CyviLia.App.Services;

public enum UserNotificationLevel
{
    Information,
    Warning,
    Error
}

public interface IUserNotificationService
{
    void Show(string title, string message, UserNotificationLevel level);
}
