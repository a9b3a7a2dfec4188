/*
 * Immutable records describing a customer account with its invoices, and a payment plus optional
 * discount allocated to one invoice.
 */
namespace OblaRo.Core;
public sealed record AccountInvoice(string Number, DateTime Date, decimal Original, decimal Outstanding);
public sealed record CustomerAccount(int CustomerId, string Name, decimal Balance, IReadOnlyList<AccountInvoice> Invoices);
public sealed record AccountAllocation(AccountInvoice Invoice, decimal Payment, decimal Discount = 0);
