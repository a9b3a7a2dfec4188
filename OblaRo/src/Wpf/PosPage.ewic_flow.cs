/*
 * Defines immutable data carriers for an eWIC flow: a preparation and a balance view sharing the
 * same six fields, the preparation adding a pending payment operation, plus an exception that
 * carries a review flag.
 */
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Sync;
using System.Windows;
using System;
using System.Collections.Generic;

namespace OblaRo.Wpf;

internal sealed record WpfEwicPreparation(
    EwicProgram Program,
    EwicCatalogVersion Catalog,
    JalreraEwicBalance Balance,
    IReadOnlyDictionary<string, EwicCategory> Categories,
    EwicBasket Basket,
    JalreraTerminalSettings Terminal,
    EwicPaymentOperation Pending);
internal sealed record WpfEwicBalanceView(
    EwicProgram Program,
    EwicCatalogVersion Catalog,
    JalreraEwicBalance Balance,
    IReadOnlyDictionary<string, EwicCategory> Categories,
    EwicBasket Basket,
    JalreraTerminalSettings Terminal);
internal sealed class WpfEwicFlowException : Exception
{
    /// <summary>
    /// ReviewAllowed is fixed at construction and read-only; inner defaults to null when no cause
    /// is given.
    /// </summary>
    public WpfEwicFlowException(string message, bool reviewAllowed, Exception? inner = null)
        : base(message, inner)
    {
        ReviewAllowed = reviewAllowed;
    }
    public bool ReviewAllowed { get; }
}
