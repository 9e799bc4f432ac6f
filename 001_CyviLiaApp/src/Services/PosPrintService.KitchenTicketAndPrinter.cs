/*
 * Declares the immutable record shapes that hold kitchen ticket printing data inside the print
 * service: the ticket's department, terminal, type, amounts, tags and states; a linked entity with
 * its custom data; a printer's output settings; and a printer template. Each is a private nested
 * record, so only the service creates and reads them.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Net.Sockets;
using Microsoft.Data.SqlClient;

namespace CyviLia.App.Services;

public sealed partial class PosPrintService : IPosPrintService
{
    private sealed partial record DirectKitchenTicket
    {
        public int DepartmentId { get; init; }
        public string? DepartmentName { get; init; }
        public int TerminalId { get; init; }
        public string? TerminalName { get; init; }
        public int TicketTypeId { get; init; }
        public string? TicketTypeName { get; init; }
        public decimal TotalAmount { get; init; }
        public decimal RemainingAmount { get; init; }
        /// <summary>
        /// Neither list is marked required, so an object initializer that leaves one out sets it to
        /// null.
        /// </summary>
        public IReadOnlyList<DirectNameValue> TicketTags { get; init; }
        public IReadOnlyList<DirectNameValue> TicketStates { get; init; }
    }

    /// <summary>
    /// Generated record equality compares CustomData by reference, so two entities with identical
    /// custom values in separate dictionaries are unequal.
    /// </summary>
    private sealed record DirectKitchenEntity(
        int EntityTypeId,
        int EntityId,
        int AccountId,
        int AccountTypeId,
        string EntityName,
        IReadOnlyDictionary<string, string> CustomData,
        string? Notes,
        string EntityTypeName);

    /// <summary>
    /// CodePage, CharsPerLine and PageHeight are passed through as given, with no range checks in
    /// the record.
    /// </summary>
    private sealed record DirectKitchenPrinter(
        string Name,
        string ShareName,
        int PrinterType,
        int CodePage,
        int CharsPerLine,
        int PageHeight,
        string? CustomPrinterName,
        string? CustomPrinterData,
        string? CharReplacement);

    private sealed partial record DirectKitchenPrinterTemplate(
        int Id,
        string Name,
        string Template,
        int MergeLinesMethod,
        string SortOrder);
}
