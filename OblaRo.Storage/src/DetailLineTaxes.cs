using OblaRo.Core;

namespace OblaRo.Storage;

/// <summary>
/// Per-slot line taxes as Pos01Calculator writes them (Taxvalue1..Taxvalue5). An extension, not
/// a DetailLine property, so DetailLine's own property list (read by the FoxPro cursor import)
/// stays as it is.
/// </summary>
internal static class DetailLineTaxes
{
    extension(DetailLine line)
    {
        public IReadOnlyList<decimal> Pos01TaxAmounts =>
            [line.Taxvalue1, line.Taxvalue2, line.Taxvalue3, line.Taxvalue4, line.Taxvalue5];
    }
}
