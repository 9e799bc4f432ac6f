using System;

namespace CyviLia.App.Models;

/// <summary>
/// Which phone app a device runs: the waiter app or the restaurant owner's app.
/// </summary>
public enum MobileClientAppKind
{
    Restaurant,
    Waiter
}

public sealed record MobileClientDevice(
    string ClientId,
    string Name,
    MobileClientAppKind AppKind,
    string RemoteAddress,
    DateTimeOffset LastSeen,
    bool IsOnline);
