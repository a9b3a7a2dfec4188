/*
 * Writes a sync acknowledgement row for a sale and locks the sale customer's balance row. Both
 * methods run on the caller's connection and transaction, so the marker and the row lock commit or
 * roll back with the rest of the posting.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
namespace OblaRo.Connection;
public sealed partial class FirebirdSaleGateway:ICommercialSaleGateway,IAccountPaymentGateway,ICatalogItemGateway,ICommercialCloseGateway,IPaidOutGateway,ICommercialRecoveryGateway,ILegacyNamedOrderGateway,IStationMaintenanceGateway{
 /// <summary>
 /// A null envelope writes nothing. The part is stored as a short. COMMITTED_AT is the current UTC
 /// time, and APPLY_REPORT is DB NULL when no report is passed.
 /// </summary>
 private async Task InsertSaleQueueMarker(FbConnection db,FbTransaction tx,CommercialSaleEnvelope? e,SalePostingPart part,CancellationToken cancellation,FinancialApplyReport?report=null){if(e is null)return;await using FbCommand c=new("INSERT INTO GALAXY_SYNC_SALE_ACK(CLIENT_ID,OPERATION_ID,PART,CLIENT_TARGET,SERVER_TARGET,PAYLOAD_HASH,NUMINV,COMMITTED_AT,APPLY_REPORT) VALUES(@client,@op,@part,@target,@server,@hash,@invoice,@at,@report)",db,tx){CommandTimeout=10};c.Parameters.AddWithValue("@client",e.ClientId);c.Parameters.AddWithValue("@op",e.OperationId.ToString());c.Parameters.AddWithValue("@part",(short)part);c.Parameters.AddWithValue("@target",e.TargetId);c.Parameters.AddWithValue("@server",queuedServerTarget);c.Parameters.AddWithValue("@hash",e.PayloadHash);c.Parameters.AddWithValue("@invoice",e.Posting.Receipt.Invoice);c.Parameters.Add("@at",FbDbType.TimeStamp).Value=DateTime.UtcNow;c.Parameters.Add("@report",FbDbType.Text).Value=(object?)report?.Json()??DBNull.Value;await c.ExecuteNonQueryAsync(cancellation);}
 /// <summary>
 /// Returns null, with no lock and no query, when the sale has no customer or its id is zero or
 /// negative. WITH LOCK holds the balance row until the transaction ends. Exactly one row is
 /// required, or the sale is rejected.
 /// </summary>
 private static async Task<decimal?> LockSaleCustomerAccount(FbConnection db,FbTransaction tx,CommercialSalePosting posting,CancellationToken cancellation){int?customer=posting.Sale.Snapshot.Header.Customer?.Id;if(customer is null or<=0)return null;await using FbCommand q=AccountCommand(db,tx,"SELECT BALANCE FROM CUSTOMER_BAL WHERE ID=@customer WITH LOCK",customer.Value);decimal balance;await using(FbDataReader r=await q.ExecuteReaderAsync(cancellation)){if(!await r.ReadAsync(cancellation))throw new SaleConflictException("The selected customer has no account balance record.");balance=r.GetDecimal(0);if(await r.ReadAsync(cancellation))throw new SaleConflictException("The selected customer's balance record is duplicated.");}
 // The signed account-tender total is added to the balance, so a balance of 100 with a 25 account
 // tender passes 125 to AccountPayments.Money. Any existing TIPO=1 detail row for this customer
 // and invoice aborts the sale before anything is written.
 decimal unpaidTenderSignedAmount=posting.Sale.Tenders.Where(x=>x.Kind==TenderKind.Account).Sum(x=>x.SignedAmount);AccountPayments.Money(balance+unpaidTenderSignedAmount,true);await using FbCommand duplicate=AccountCommand(db,tx,"SELECT COUNT(*) FROM DETFACLI WHERE NUMCLI=@customer AND NUMFAC=@invoice AND TIPO=1",customer.Value);duplicate.Parameters.Add("@invoice",FbDbType.VarChar,11).Value=posting.Receipt.Invoice;if(Convert.ToInt32(await duplicate.ExecuteScalarAsync(cancellation),CultureInfo.InvariantCulture)!=0)throw new SaleConflictException("This customer's invoice already exists. Its account balance was preserved.");
 // This is the balance read under the lock, before this sale is applied.
 return balance;}
}
