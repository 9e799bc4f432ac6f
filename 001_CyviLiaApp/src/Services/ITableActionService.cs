/*
 * Declares what a table screen can do with a ticket: list payment types, print open, waiter and
 * closed bills, pay, unlock, close the view, and refund or gift part of an order.
 */
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public interface ITableActionService
{
    Task<IReadOnlyList<PaymentTypeRow>> LoadPaymentTypesAsync(CancellationToken cancellationToken);

    Task PrintBillAsync(int ticketId, CancellationToken cancellationToken);

    Task PrintWaiterBillAsync(int ticketId, int userId, IReadOnlyCollection<int> ticketClosingOrderIds, CancellationToken cancellationToken);

    Task PrintClosedBillAsync(int ticketId, CancellationToken cancellationToken);

    /// <summary>
    /// The amount is nullable, so a call may pass no amount at all.
    /// </summary>
    Task<TablePaymentResult> PayTicketAsync(int ticketId, int paymentTypeId, decimal? amount, CancellationToken cancellationToken);

    Task UnlockTicketAsync(int ticketId, CancellationToken cancellationToken);

    Task CloseTicketViewAsync(int ticketId, CancellationToken cancellationToken);

    Task<TableRefundResult> RefundOrderAsync(int orderId, decimal quantity, CancellationToken cancellationToken);

    Task<TableRefundResult> GiftOrderAsync(int orderId, decimal quantity, CancellationToken cancellationToken);
}
