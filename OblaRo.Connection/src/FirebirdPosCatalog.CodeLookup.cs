using System.Runtime.CompilerServices;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdPosCatalog
{
    /// <summary>
    /// Finds the active product for a scanned or keyed code: the code is prepared with the
    /// installation's barcode rules, then matched on ITEMS.BARCODE and, failing that, on an
    /// ITEMS_AUX package barcode, which selects that package's presentation. No match gives null.
    /// </summary>
    public Task<PosProduct> FindAsync(string code, PosInstallation installation, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(installation);
        var prepared = PosBarcode.Prepare(code ?? "", installation.Barcodes);
        if (!prepared.Accepted || prepared.Code.Length == 0) return Task.FromResult<PosProduct>(null!);
        return Read(async (db, tx) =>
        {
            var columns = ItemColumns;
            var from = await ActiveItemFrom(db, tx, cancellation);
            var rows = await Query(db, tx, "SELECT FIRST 2 " + columns + from + "WHERE TRIM(i.BARCODE)=@code",
                cancellation, ("code", prepared.Code));
            if (rows.Count > 0) return Product(One(rows, "product barcode"));
            var aux = await Query(db, tx, "SELECT FIRST 2 ID,PRESENT FROM ITEMS_AUX WHERE TRIM(BARCODE)=@code",
                cancellation, ("code", prepared.Code));
            if (aux.Count == 0) return null!;
            var package = One(aux, "product package barcode");
            rows = await Query(db, tx, "SELECT FIRST 2 " + columns + from + "WHERE i.ID=@id",
                cancellation, ("id", package.Int("ID")));
            return rows.Count == 0 ? null! : Product(One(rows, "product package")) with { SelectedPresentation = package.Int("PRESENT") };
        }, cancellation);
    }

    /// <summary>
    /// Loads the station's installation in one read transaction; the values the later item reads
    /// depend on (credit price column, kiosk touch visibility) are kept for them.
    /// </summary>
    private async Task<PosInstallation> LoadInstallationAsync(int station, bool cashierPresentation, CancellationToken cancellation)
    {
        var scope = new InstallationScope();
        var installation = await Read((db, tx) => FetchAsync(db, tx, station, cashierPresentation, scope, cancellation), cancellation);
        valueFeeC = scope.ValueFeeC;
        kioskTouchCatalog = scope.KioskTouchCatalog;
        return installation;
    }

    /// <summary>
    /// The modifier tree of the product whose CMD is <paramref name="code"/>, read through the
    /// bounded group reader; XTRAADONS is selected only where the column exists.
    /// </summary>
    private async Task<PosModifierCatalog> ReadModifiers(FbConnection db, FbTransaction tx, string code, CancellationToken cancellation)
    {
        var product = One(await Query(db, tx, "SELECT FIRST 2 ID FROM ITEMS WHERE CMD=@code AND " +
            await CatalogArchive.Active(db, tx, "ITEMS", cancellation: cancellation), cancellation, ("code", code)), "product");
        var extra = (await Query(db, tx, "SELECT RDB$FIELD_NAME AS NAME FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='MODIFIER' AND RDB$FIELD_NAME='XTRAADONS'", cancellation)).Count > 0
            ? ",m.XTRAADONS" : "";
        var id = product.Int("ID");
        var groups = await GetModifierGroupsAsync(db, tx, extra, id, "p", 0, new HashSet<int>(), new StrongBox<int>(0), cancellation);
        return new PosModifierCatalog(id, groups);
    }
}
