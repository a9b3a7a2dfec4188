/*
 * Immutable records pair a previewed product with a quantity and its calculated DetailLine result.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using OblaRo.Core;

namespace OblaRo.Wpf;

public sealed record PreviewProduct(
    int Id,
    string Name,
    decimal Price,
    string Photo,
    string Description)
{
    /// <summary>
    /// Defaults to empty, not null, when an initializer omits it.
    /// </summary>
    public string Code { get; init; } = "";
    public PosMenu? Menu { get; init; }
}

public sealed record PreviewLine(PreviewProduct Product, decimal Quantity, DetailLine Calculated);
