namespace OblaRo.Core;

/// <summary>Mirrors the touch numeric keypad used for numeric inputs.</summary>
public sealed class PosNumericBuffer
{
    public PosNumericBuffer(PosNumericMode mode)
    {
        Mode = mode;
        Digits = string.Empty;
        Display = string.Empty;
    }

    public PosNumericMode Mode { get; }
    public string Digits { get; private set; }
    public string Display { get; private set; }
    public int MaximumDigits => Mode is PosNumericMode.Quantity or PosNumericMode.Percentage ? 2 :
        Mode == PosNumericMode.Coupon ? 4 : Mode == PosNumericMode.DecimalQuantity ? 5 :
        Mode == PosNumericMode.Payment ? 8 : 7;
    /// <summary>
    /// Modes other than Quantity and Percentage hold hundredths, so the digits 1250 give 12.50.
    /// </summary>
    public decimal Value => (Negative ? -1 : 1) * (Digits.Length == 0 ? 0 :
        decimal.Parse(Digits, System.Globalization.CultureInfo.InvariantCulture) /
        (Mode is PosNumericMode.Quantity or PosNumericMode.Percentage ? 1 : 100));

    /// <summary>Returns <see langword="true"/> when the key confirms the entry.</summary>
    public bool KeyPress(int code)
    {
        // Extra digits beyond the maximum are ignored, and 127 deletes the last digit.
        if (code is >= '0' and <= '9' && Digits.Length < MaximumDigits) Digits += (char)code;
        else if (code == 127 && Digits.Length > 0) Digits = Digits[..^1];

        // Quantity shows 0 when empty, Percentage shows the raw digits, and the other modes show
        // two decimals, prefixed with $ for money modes.
        Display = (Negative ? "-" : "") + (Mode == PosNumericMode.Quantity ? (Digits.Length == 0 ? "0" : Digits) :
            Mode == PosNumericMode.Percentage ? Digits :
            Digits.Length == 0 ? string.Empty :
            (Mode is PosNumericMode.Price or PosNumericMode.DecimalQuantity or PosNumericMode.Payment
                or PosNumericMode.Charge ? "$" : "") +
            Math.Abs(Value).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        return code == '\r';
    }

    /// <summary>True after the minus key; the value and the display then carry a minus sign.</summary>
    public bool Negative { get; private set; }

    /// <summary>Sets the sign of the entry: plus (<see langword="true"/>) or minus.</summary>
    public void Toggle(bool positive)
    {
        Negative = !positive;
        KeyPress(0);
    }
}
