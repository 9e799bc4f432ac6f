/*
 * Declares small immutable record types nested inside the local API server service, holding data
 * for mobile device sessions, push registration, menu categories, products and portions.
 */
using System;
using System.Collections.Generic;
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public sealed partial class LocalApiServerService : ILocalApiServerService
{
    private sealed partial record MobileProductCreateRequest;
    /// <summary>
    /// Device is nullable, so a result can carry its Allowed flag and Message without naming any
    /// device.
    /// </summary>
    private sealed record DeviceSessionValidation(bool Allowed, string Message, MobileClientDevice? Device)
    {
        /// <summary>
        /// One shared instance for the allowed-without-device case; records compare by value, so it
        /// equals any new(true, string.Empty, null).
        /// </summary>
        public static readonly DeviceSessionValidation AllowedWithoutDevice = new(true, string.Empty, null);
    }
    private sealed record MobileDeviceSessionRegistrationRequest(string AppKind);
    private sealed record MobileClientConnection(string Id, string Name, string RemoteAddress, DateTimeOffset LastSeen);
    private sealed record MobilePushDeviceRegistrationRequest(string Token, string Platform);
    private sealed record MobileMenuCategoryCreateRequest(int ScreenMenuId, string Name);
    private sealed record MobileProductUpdateRequest(string Name, int ScreenMenuCategoryId, IReadOnlyList<MobileEditPortionRequest> Portions);
    private sealed record MobilePortionRequest(string Name, decimal Price);
}
