/*
 * Value-compared immutable record bundling an integer interface, terminal settings and an
 * offset-aware timestamp.
 */
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed record AccountPaymentSettings(
    int Interface,
    JalreraTerminalSettings Terminal,
    DateTimeOffset At);
