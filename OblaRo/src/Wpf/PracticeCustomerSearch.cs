/*
 * Immutable value that pairs a list of POS customers with the sale ID, revision and workspace
 * identity they belong to.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed record PracticeCustomerSearch(
    IReadOnlyList<PosCustomer> Customers,
    Guid SaleId,
    long Revision,
    string WorkspaceIdentity);
