/*
 * Returns net weight as gross minus tare, rejecting a tare at or above gross, a gross above 999,
 * or more than four decimals.
 */
namespace OblaRo.Core;

public static class PosTare {
    public static decimal NetWeight(decimal gross, decimal tare) {
        if (gross <= 0 || gross > 999 || tare < 0 || tare >= gross
            || gross != Pos01Calculator.Numeric(gross, 4)
            || tare != Pos01Calculator.Numeric(tare, 4))
            throw new ArgumentException("Gross weight must exceed tare, with up to four decimal places.");
        return gross - tare;
    }
}
