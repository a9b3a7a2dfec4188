using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    public async Task CancelUnsentCatalogItemAsync(CatalogItemSave save, Action cancelled, CancellationToken cancellation = default)
    {
        CatalogItemSaveRules.Validate(save);
        // Only an online save from this same target that has not completed can be discarded here.
        if(!Online || save.Change.TargetId != TargetId || save.Completed) throw new SaleConflictException("Check this catalog operation through its original online connection.");
        // Each specialised change kind has its own check; only a plain item edit falls through to
        // the fingerprint comparison below.
        if(save.Change.Barcodes is not null) await CancelUnsentCatalogBarcodesAsync(save, cancelled, cancellation);
        else if(save.Change.Relations is not null) await CancelUnsentCatalogRelationsAsync(save, cancelled, cancellation);
        else if(save.Change.Inventory is not null) await CancelUnsentCatalogInventoryAsync(save, cancelled, cancellation);
        else if(save.Change.FamilyPrices is not null) await CancelUnsentCatalogFamilyPricesAsync(save, cancelled, cancellation);
        else if(save.Change.Delete) await CancelUnsentCatalogDeletionAsync(save, cancelled, cancellation);
        else
        {
            await using var connection = NewConnection(main);
            try
            {
                await connection.OpenAsync(cancellation);
                await using var transaction = CatalogTransaction(connection, false, false, false);
                // Prefer the id assigned when the save ran, then the original item's id. Zero
                // means no id is known, and the item is looked up by its desired barcode instead.
                int id = save.AssignedId ?? save.Change.Before?.Id ?? 0;
                var current = await ReadCatalogItem(connection, transaction, id, id == 0 ? save.Change.Desired.Text("BARCODE") : null, cancellation);
                // A new item (no Before) must still be absent; an existing one must still exist
                // with the same fingerprint. Any drift refuses the discard so the pending
                // operation is kept for review.
                if(save.Change.Before is null ? current is not null : current is null || CatalogItemRules.Fingerprint(current) != CatalogItemRules.Fingerprint(save.Change.Before)) throw new SaleConflictException("The catalog no longer has the unchanged original state. Review the item before discarding this operation.");
                // The callback runs only after the state check passes, and before the rollback, so
                // it never fires for a changed item.
                cancelled();
                // The transaction only reads, so it is rolled back; nothing is written by this
                // check.
                await transaction.RollbackAsync(cancellation);
            }
            catch(FbException) { throw new IOException("The catalog save could not be checked. Its pending operation was preserved."); }
            return;
        }
    }

    private static async Task<string> DownloadAplFileAsync(Uri uri, string user, string password, string destination, CancellationToken cancellation)
    {
        var request = CreateAplFtpRequest(uri, user, password, "RETR");
        // Cancellation aborts the FTP request, because GetResponseAsync takes no token.
        using var registration = cancellation.Register(request.Abort);
        using var response = (FtpWebResponse)await request.GetResponseAsync();
        using var stream = response.GetResponseStream();
        // The local file name is the unescaped last segment of the URI path.
        return await SaveAplDownload(stream, destination, Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath)), cancellation);
    }

#if LEGACY_SCHEMA // another product's search over skus/articles tables; nothing calls it
    public async Task<IReadOnlyList<CatalogItemChoice>> SearchCatalogItemsAsync(string field, string prefix, int? department, CancellationToken cancellation)
    {
        field = (field ?? "").Trim().ToUpperInvariant();
        // Code and barcode searches reject a department filter; only description searches accept
        // one.
        if(field is not ("CODE" or "BARCODE" or "DESCRIPTION") || field == "CODE" && department is not null) throw new FormatException("Use a global code, exact barcode, or complete description.");
        if(field == "BARCODE" && department is not null) throw new FormatException("A barcode is completed locally on each quick sale screen.");
        await using var connection = NewConnection(main); FbTransaction transaction = null; await connection.OpenAsync(cancellation);
        try
        {
            // STARTING WITH gives a prefix match, capped at 25 rows. A SKU with no article falls
            // back to its id as the code. Ordering by skus.id last keeps ties stable.
            transaction = await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellation); await using var command = new FbCommand("""
SELECT FIRST 25 skus.id,coalesce(articles.code,CAST(skus.id AS VARCHAR(31))),trim(coalesce(articles.barcode,'')),trim(coalesce(articles.description,'')),trim(coalesce(skus.variant,'')), articles.department FROM skus LEFT JOIN articles ON articles.id=skus.article_id WHERE CASE WHEN @field='CODE' THEN coalesce(articles.code,CAST(skus.id AS VARCHAR(31))) WHEN @field='BARCODE' THEN articles.barcode ELSE articles.description END STARTING WITH @value AND (CAST(@department AS INTEGER) IS NULL OR articles.department=@department) ORDER BY CASE WHEN @field='CODE' THEN skus.id ELSE CASE WHEN @field='BARCODE' THEN articles.barcode ELSE articles.description END END, skus.id
""", connection, transaction);
            command.Parameters.Add("@field", FbDbType.VarChar, 12).Value = field; command.Parameters.Add("@value", FbDbType.VarChar, 62).Value = prefix ?? ""; command.Parameters.Add("@department", FbDbType.Integer).Value = department is null ? DBNull.Value : department.Value;
            // The token overload is used only when the token can actually be cancelled.
            using var reader = cancellation.CanBeCanceled ? await command.ExecuteReaderAsync(cancellation) : await command.ExecuteReaderAsync();
            var choices = new List<CatalogItemChoice>();
            while(await reader.ReadAsync(cancellation)) choices.Add(new(reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetInt32(5)));
            return choices;
        }
        finally { if(transaction is not null) await transaction.DisposeAsync(); }
    }
#endif
}
