/*
 * Declares private records for kitchen printing within PosPrintService: a map record that joins
 * menu, terminal, department, ticket-type and tag fields with a printer and template, and an order
 * record holding an order's item, pricing, tags, states and flags. The template record is an empty
 * partial here.
 */
using System;
using System.Collections.Generic;

namespace CyviLia.App.Services
{
    public sealed partial class PosPrintService : IPosPrintService
    {
        private sealed partial record DirectKitchenPrinterTemplate
        {
        }

        /// <summary>
        /// Both the numeric PrinterId/PrinterTemplateId and the Printer/Template objects are
        /// stored, and nothing here ties them together, so keep them consistent when constructing a
        /// map.
        /// </summary>
        private sealed record DirectKitchenPrinterMap(
            int Id,
            int PrintJobId,
            string MenuItemGroupCode,
            int MenuItemId,
            int PrinterId,
            int PrinterTemplateId,
            string TerminalName,
            string ProductTags,
            int DepartmentId,
            int TicketTypeId,
            DirectKitchenPrinter Printer,
            DirectKitchenPrinterTemplate Template);

        private sealed partial record DirectKitchenOrder(
            int Id,
            int TicketId,
            int MenuItemId,
            string MenuItemName,
            string PortionName,
            decimal Price,
            decimal Quantity,
            int PortionCount,
            int OrderNumber,
            string CreatingUserName,
            DateTime CreatedDateTime,
            DateTime LastUpdateDateTime,
            IReadOnlyList<DirectOrderTag> OrderTags,
            IReadOnlyList<DirectNameValue> OrderStates,
            string PriceTag,
            string GroupTagName,
            string Separator,
            bool CalculatePrice,
            bool DecreaseInventory,
            string OrderUid,
            string GroupCode,
            string Barcode,
            string ProductTag,
            IReadOnlyList<DirectNameValue> CustomTags)
        {
            /// <summary>
            /// Unlike the positional members, these indexes are settable after construction; record
            /// equality includes them, so changing one changes equality.
            /// </summary>
            public int ItemIndex { get; set; }

            public int TotalIndex { get; set; }
        }
    }
}
