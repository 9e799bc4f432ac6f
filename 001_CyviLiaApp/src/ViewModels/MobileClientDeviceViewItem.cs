/*
 * Read-only display wrapper for a mobile client device. It fills in fallback text for a blank name
 * or address and formats the app kind, online state and last-seen time.
 */
using System.Globalization;
using CyviLia.App.Models;

namespace CyviLia.App.ViewModels;

public sealed class MobileClientDeviceViewItem
{
    public MobileClientDeviceViewItem(MobileClientDevice device)
    {
        ClientId = device.ClientId;
        Name = string.IsNullOrWhiteSpace(device.Name) ? "Mobil tetbiq" : device.Name.Trim();
        AppKind = device.AppKind;
        RemoteAddress = string.IsNullOrWhiteSpace(device.RemoteAddress) ? "-" : device.RemoteAddress;
        LastSeen = device.LastSeen;
        IsOnline = device.IsOnline;
    }

    public string ClientId { get; }

    public string Name { get; }

    public MobileClientAppKind AppKind { get; }

    public string RemoteAddress { get; }

    public DateTimeOffset LastSeen { get; }

    public bool IsOnline { get; }

    /// <summary>
    /// Any app kind other than Waiter shows the second label.
    /// </summary>
    public string AppKindText => AppKind == MobileClientAppKind.Waiter ? "Qarson" : "Restoran";

    public string OnlineText => IsOnline ? "Online" : "Offline";

    /// <summary>
    /// Converts to the machine's local time zone, and the invariant culture keeps the dotted
    /// day-month-year pattern fixed.
    /// </summary>
    public string LastSeenText => LastSeen.LocalDateTime.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
}
