/*
 * Value-compared immutable record pairing a query string with a long revision and an integer
 * customer.
 */
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed record AccountLookupRequest(long Revision, string Query, int Customer);
