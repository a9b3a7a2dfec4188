/*
 * Turns a sale detail line into its extended, taxed and signed form, and sums calculated lines
 * into unpaid totals. Both public line methods run Calculate. Calculate sends cash movements and
 * department coupons to their own normalizers. Otherwise it derives extensions from price times
 * quantity less charges, or from a given receipt total, applies up to five flagged tax rates, and
 * then negates fields for refunds and returns. Money is rounded half away from zero to cents, and
 * tax amounts to five places.
 */
namespace OblaRo.Core;

public static class Pos01Calculator
{
    /// <summary>
    /// Rounds half away from zero: 2.345 at scale 2 gives 2.35, and -2.345 gives -2.35.
    /// </summary>
    public static decimal Numeric(decimal value, int scale) => decimal.Round(value, scale, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Magnitudes are taken on input, so only the sign rules at the end of Calculate set the output
    /// signs.
    /// </summary>
    private static decimal A(decimal value) => Math.Abs(value);

    public static DetailLine CalculateLine(DetailLine line, SaleHeader header) => Calculate(line, header);

    public static DetailLine CalculateReceiptReturn(DetailLine line, SaleHeader header,
        decimal receiptTotal)
    {
        // Only return transactions (type 2) qualify, and the non-negative receiptTotal replaces
        // both computed extensions.
        if (header.TransactionType != 2 || receiptTotal < 0)
            throw new ArgumentException("A return and its original positive extension are required.");
        DetailLine result = Calculate(line, header, receiptTotal);
        // Calculate negates money for type 2 but leaves the taxable bases, Nonetax and the
        // per-rate amounts positive unless the line is a refund, so they are negated here.
        return result with
        {
            Nonetax = -A(result.Nonetax),
            Taxrate1 = -A(result.Taxrate1),
            Taxrate2 = -A(result.Taxrate2),
            Taxrate3 = -A(result.Taxrate3),
            Taxrate4 = -A(result.Taxrate4),
            Taxrate5 = -A(result.Taxrate5),
            Taxable1 = -A(result.Taxable1),
            Taxable2 = -A(result.Taxable2),
            Taxable3 = -A(result.Taxable3),
            Taxable4 = -A(result.Taxable4),
            Taxable5 = -A(result.Taxable5),
        };
    }

    private static DetailLine Calculate(DetailLine line, SaleHeader header, decimal? receiptTotal = null)
    {
        if (DepartmentCash.IsMovement(line))
            return DepartmentCash.Normalize(line, allowUnsignedInput: true);
        if (line.DepartmentCoupon)
            return DepartmentCoupons.Normalize(line, header);
        TaxRates taxes = header.Taxes;
        // Discount, discount amount and coupon are summed as magnitudes and taken off the
        // extension once.
        decimal charges = A(line.Discount) + A(line.Discamt) + A(line.Coupon);
        decimal quantity = A(line.Cant);
        // Example: price 2.50, quantity 3 and charges 0.40 give 7.10; Vpriceext is worked out the
        // same way from Vprice.
        decimal price = receiptTotal ?? Numeric((A(line.Price) * quantity) - charges, 2);
        decimal basePrice = receiptTotal ?? Numeric((A(line.Vprice) * quantity) - charges, 2);
        // Only a flag of exactly 1 applies its rate; any other nonzero flag still makes the line
        // taxable but keeps the line's stored Taxvalue and Taxable for that slot.
        decimal r1 = line.Tax1 == 1 ? taxes.Rate1 : 0;
        decimal r2 = line.Tax2 == 1 ? taxes.Rate2 : 0;
        decimal r3 = line.Tax3 == 1 ? taxes.Rate3 : 0;
        decimal r4 = line.Tax4 == 1 ? taxes.Rate4 : 0;
        decimal r5 = line.Tax5 == 1 ? taxes.Rate5 : 0;
        // This is a sum of flag magnitudes, and it is zero only when all five flags are zero,
        // which marks the line as non-taxed.
        int taxableMask = Math.Abs(line.Tax1) + Math.Abs(line.Tax2) + Math.Abs(line.Tax3) + Math.Abs(line.Tax4) + Math.Abs(line.Tax5);
        bool noTax = taxableMask == 0;
        // Example: price 10.00 with rates 7.25 and 2 flagged gives Taxvalue1 0.72500, Taxvalue2
        // 0.20000 and Taxvalue 0.92500.
        DetailLine result = line with
        {
            Vpriceext = basePrice,
            Priceext = price,
            Costext = Numeric(line.Cost * line.Cant, 2),
            Fsvalue = Numeric(A(line.Fs == 1 ? price : 0), 2),
            Wicvalue = header.EwicSale == 0 ? Numeric(A(line.Wic == 1 ? price : 0), 2) : line.Aplvalue,
            Qtymulti = Math.Abs(line.Qtymulti == 0 ? 1 : line.Qtymulti),
            Qcontdep = (int)(Math.Abs(line.Qtcontdep) * A(line.Cant)),
            Taxable = taxableMask,
            Taxrate1 = Numeric(A(price * r1 / 100), 5),
            Taxrate2 = Numeric(A(price * r2 / 100), 5),
            Taxrate3 = Numeric(A(price * r3 / 100), 5),
            Taxrate4 = Numeric(A(price * r4 / 100), 5),
            Taxrate5 = Numeric(A(price * r5 / 100), 5),
            Taxvalue1 = noTax ? 0 : line.Tax1 == 1 ? Numeric(A(price * r1 / 100), 5) : line.Taxvalue1,
            Taxvalue2 = noTax ? 0 : line.Tax2 == 1 ? Numeric(A(price * r2 / 100), 5) : line.Taxvalue2,
            Taxvalue3 = noTax ? 0 : line.Tax3 == 1 ? Numeric(A(price * r3 / 100), 5) : line.Taxvalue3,
            Taxvalue4 = noTax ? 0 : line.Tax4 == 1 ? Numeric(A(price * r4 / 100), 5) : line.Taxvalue4,
            Taxvalue5 = noTax ? 0 : line.Tax5 == 1 ? Numeric(A(price * r5 / 100), 5) : line.Taxvalue5,
            Taxable1 = noTax ? 0 : line.Tax1 == 1 ? A(price) : line.Taxable1,
            Taxable2 = noTax ? 0 : line.Tax2 == 1 ? A(price) : line.Taxable2,
            Taxable3 = noTax ? 0 : line.Tax3 == 1 ? A(price) : line.Taxable3,
            Taxable4 = noTax ? 0 : line.Tax4 == 1 ? A(price) : line.Taxable4,
            Taxable5 = noTax ? 0 : line.Tax5 == 1 ? A(price) : line.Taxable5,
            Nonetax = noTax ? price : 0,
            Nonvat = noTax ? A(price) : 0,
            Vat = noTax ? 0 : A(price),
            Taxvalue = Numeric(A(price * (r1 + r2 + r3 + r4 + r5) / 100), 5),
        };
        // Example: Qtcontdep 3 and quantity 2.5 give 7.5, which the int cast truncates to a
        // Qcontdep of 7; with Vcontdep 0.05, Tcontdep is 0.35.
        result = result with { Tcontdep = Numeric(Math.Abs(result.Qcontdep) * A(line.Vcontdep), 2) };
        // Refunds and returns negate quantity, money and tax values; only refund lines also negate
        // counts, taxable bases and Nonetax.
        if (line.Refund == 1 || header.TransactionType == 2)
        {
            result = result with
            {
                Cant = -A(result.Cant),
                Cost = -A(result.Cost),
                Price = -A(result.Price),
                Vprice = -A(result.Vprice),
                Priceext = -A(result.Priceext),
                Vpriceext = -A(result.Vpriceext),
                Costext = -A(result.Costext),
                Discount = -A(result.Discount),
                Discamt = -A(result.Discamt),
                Coupon = -A(result.Coupon),
                Fsvalue = -A(result.Fsvalue),
                Wicvalue = -A(result.Wicvalue),
                Taxvalue = -A(result.Taxvalue),
                Nonvat = -A(result.Nonvat),
                Vat = -A(result.Vat),
                Taxvalue1 = -A(result.Taxvalue1),
                Taxvalue2 = -A(result.Taxvalue2),
                Taxvalue3 = -A(result.Taxvalue3),
                Taxvalue4 = -A(result.Taxvalue4),
                Taxvalue5 = -A(result.Taxvalue5),
                Vcontdep = -A(result.Vcontdep),
                Tcontdep = -A(result.Tcontdep),
                Price1 = -A(result.Price1),
                Price2 = -A(result.Price2),
                Price3 = -A(result.Price3),
                Price4 = -A(result.Price4),
            };
            if (line.Refund == 1)
            {
                result = result with
                {
                    Qtymulti = -Math.Abs(result.Qtymulti),
                    Taxable = -Math.Abs(result.Taxable),
                    Taxable1 = -A(result.Taxable1),
                    Taxable2 = -A(result.Taxable2),
                    Taxable3 = -A(result.Taxable3),
                    Taxable4 = -A(result.Taxable4),
                    Taxable5 = -A(result.Taxable5),
                    Nonetax = -A(result.Nonetax),
                    Idcontdep = -Math.Abs(result.Idcontdep),
                    Qcontdep = -Math.Abs(result.Qcontdep),
                    Qtcontdep = -Math.Abs(result.Qtcontdep),
                };
            }
        }
        // The check comes after the calculation, so any eWIC amount or eWIC header rejects the
        // line instead of returning it.
        if (line.Aplcant > 0 || line.Aplvalue > 0 || header.EwicSale != 0)
            throw new NotSupportedException("eWIC allocation requires its complete transaction workflow before it can be used.");
        return result;
    }

    public static SaleTotals UnpaidTotals(IEnumerable<DetailLine> lines)
    {
        decimal net = 0;
        decimal taxes = 0;
        decimal discounts = 0;
        decimal deposits = 0;
        foreach (DetailLine line in lines)
        {
            net += line.Priceext;
            taxes += line.Taxvalue;
            // What a line takes off, in cents: its price times quantity less its extension, which
            // Calculate rounds to cents. Cash-movement and department-coupon lines keep their
            // own amounts.
            discounts += DepartmentCash.IsMovement(line) || line.DepartmentCoupon ? line.Discount + line.Discamt + line.Coupon
                : Math.Sign(line.Price) * (Numeric(A(line.Price) * A(line.Cant), 2) - A(line.Priceext));
            deposits += line.Tcontdep;
        }

        // Taxes are rounded once over the whole sale, not per line: net 10.00 with line taxes
        // 0.725 and 0.145 gives 0.87 and a total of 10.87 before deposits are added.
        return new SaleTotals(net, Numeric(taxes, 2), discounts, deposits, Numeric(net + taxes, 2) + deposits);
    }
}
