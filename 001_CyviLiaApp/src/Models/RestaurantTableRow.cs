/*
 * Holds one table's display row: entity identity, occupancy and lock flags, and nullable fields of
 * any open ticket, with totals and state text.
 */
using System;

namespace CyviLia.App.Models;

public sealed record RestaurantTableRow(
    int EntityId,
    string Name,
    bool IsOccupied,
    int? TicketId,
    string TicketNumber,
    DateTime? OpenedAt,
    string CreatedUserName,
    int LastOrderNumber,
    bool IsOpened,
    decimal? TotalAmount,
    decimal? RemainingAmount,
    string EntityStates,
    bool IsLocked,
    string TicketStates,
    int OpenTicketCount);
