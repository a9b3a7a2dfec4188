using OblaRo.Core;

namespace OblaRo.Connection;

/// <summary>
/// What the payment prompt reads while a terminal request runs: the status line and the
/// cancel-before-card action. JalreraTerminalClient and CodePayTerminalClient implement it.
/// </summary>
public interface IJalreraPaymentControl
{
    JalreraProgress Progress { get; }
    bool RequestCancelBeforeCard();
}

/// <summary>
/// The terminal history reader behind the history dialog: pages of the full history (a null cursor
/// starts from the newest record) and single-record look-ups.
/// </summary>
public interface IJalreraHistoryClient : IDisposable
{
    Task<JalreraHistoryPage> ReadHistoryPageAsync(JalreraHistoryCursor? cursor, CancellationToken cancellation);

    Task<JalreraHistoryItem?> ReadHistoryAsync(string record = "", string ecrReference = "",
        string terminalReference = "", bool last = false);
}
