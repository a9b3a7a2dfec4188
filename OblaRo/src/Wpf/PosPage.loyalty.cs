/*
 * Holds loyalty member search results together with the sale ID, revision and workspace identity
 * they belong to.
 */
using OblaRo.Connection;
using OblaRo.Core;
using System.Net.Http;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace OblaRo.Wpf;

internal sealed record PracticeLoyaltySearch(
    IReadOnlyList<LoyaltyMember> Members,
    Guid SaleId,
    long Revision,
    string WorkspaceIdentity);
