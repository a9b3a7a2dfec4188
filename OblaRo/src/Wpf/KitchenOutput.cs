/*
 * Records describing a kitchen output device and route, and the result of preparing it with an
 * optional warning.
 */
using System.Net;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed record KitchenOutputTarget(
    ReceiptDevice Device, KitchenRoute Route, string Scope, int Station, string? Mac = null,
    IPAddress? Address = null)
{
    internal bool Ethernet => Mac is not null;
}

internal sealed record KitchenPreparation(KitchenOutputTarget Target, string? Warning);
