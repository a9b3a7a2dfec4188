/*
 * Records that carry PINPAD terminal settings, EBT balances and payment results, shaped for
 * System.Text.Json so that optional nested blocks are left out of the output when null. The
 * settings record checks itself through Validate, which hands off entirely to the CodePay settings
 * when they are present.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Core;

/// <summary>
/// JALRERA terminal configuration and communication settings.
/// </summary>
public sealed record JalreraTerminalSettings(
    string Communication,
    string Address,
    int Port,
    string SerialPort,
    int BaudRate,
    string SerialNumber = "",
    int TimeoutMilliseconds = 120000)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CodePayTerminalSettings? CodePay { get; init; }

    /// <summary>
    /// Throws InvalidOperationException at the first failed check and returns normally otherwise.
    /// </summary>
    public void Validate()
    {
        if (CodePay is not null)
        {
            CodePay.Validate();
            // When CodePay is set, none of the JALRERA fields below are checked, so an empty
            // Address or a Port of 0 still passes.
            return;
        }

        // The comparison is case-sensitive, so "tcp" is rejected.
        if (Communication is not ("TCP" or "SSL" or "UART"))
            throw new InvalidOperationException("Configure the PINPAD connection for this station.");
        // UART needs a serial port and a positive baud rate; TCP and SSL need an address and a
        // port from 1 to 65535, so Port 0 fails.
        if (Communication == "UART"
            ? string.IsNullOrWhiteSpace(SerialPort) || BaudRate <= 0
            : string.IsNullOrWhiteSpace(Address) || Port is < 1 or > 65535)
            throw new InvalidOperationException("The PINPAD connection settings are incomplete.");
        // The bounds are in milliseconds, 1000 to 300000 inclusive; the default of 120000 passes.
        if (TimeoutMilliseconds is < 1000 or > 300000)
            throw new InvalidOperationException("The PINPAD timeout must be between 1 and 300 seconds.");
    }
}

/// <summary>
/// JALRERA EBT balance information.
/// </summary>
public sealed record JalreraEbtBalances(decimal? Food = null, decimal? Cash = null, decimal? Farmers = null);

/// <summary>
/// JALRERA payment response with card and transaction details.
/// </summary>
public sealed record JalreraPaymentResponse(
    JalreraPaymentState State,
    string Code,
    string Message,
    decimal ApprovedAmount = 0m,
    string Reference = "",
    string Authorization = "",
    string LastFour = "",
    string CardType = "",
    string EntryMode = "",
    string Batch = "",
    string TerminalSerial = "",
    decimal Cashback = 0m,
    decimal Tip = 0m,
    string EcrReference = "")
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CodePayResponseData? CodePay { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JalreraResponseDetail? Detail { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JalreraEbtBalances? EbtBalance { get; init; }

    /// <summary>
    /// This value is never serialized, even when it is not empty.
    /// </summary>
    [JsonIgnore]
    public string PrintNotice { get; init; } = "";
}
