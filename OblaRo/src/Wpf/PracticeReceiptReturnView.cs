/*
 * Immutable record that groups a return receipt with its returned row numbers, sale id, revision
 * and workspace identity. Being a record, it compares by value.
 */
using System;
using System.Collections.Generic;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed record PracticeReceiptReturnView(
    ReturnReceipt Receipt,
    IReadOnlySet<int> ReturnedRows,
    Guid SaleId,
    long Revision,
    string WorkspaceIdentity);
