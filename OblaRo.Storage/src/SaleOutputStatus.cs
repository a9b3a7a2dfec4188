/*
 * An immutable record holding connection, receipt and kitchen status as three strings.
 */
namespace OblaRo.Storage;

public sealed record SaleOutputStatus(
    string Connection,
    string Receipt,
    string Kitchen);
