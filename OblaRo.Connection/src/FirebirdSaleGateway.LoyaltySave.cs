/*
 * Inserts a new loyalty member or updates an existing one within a single Firebird write
 * transaction that reserves LOYALTY_CUS and SEQ. An update first compares the stored row with the
 * caller's earlier snapshot. A new member is first checked for a clashing telephone or card, then
 * numbered from the SEQ sequence. When a save is repeated after it already landed, the stored
 * profile is returned and nothing is written. The prepared callback gets the member id just before
 * commit, and Firebird errors are turned into an IOException that tells the user to check the
 * save.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway,
 ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
 public async Task<LoyaltyProfile?> SaveLoyaltyProfileAsync(LoyaltyProfile desired, LoyaltyProfile? before,
  int cashierId, CancellationToken cancellation, Action<int>? prepared = null)
 {
  LoyaltyProfiles.Validate(desired, before);
  // Cashier ids outside 1 to 32767 are refused before any connection is opened.
  if (!Online || cashierId is < 1 or > 32767)
   throw new InvalidOperationException("Connect with an enabled cashier before saving a member.");
  await using var connection = NewConnection(main);
  try {
   await connection.OpenAsync(cancellation);
   // Waiting up to five seconds for protected write reservations on both tables serializes
   // concurrent saves, so the duplicate check and the numbering below cannot interleave with
   // another station's save.
   await using var transaction = connection.BeginTransaction(new FbTransactionOptions {
    TransactionBehavior = FbTransactionBehavior.Wait | FbTransactionBehavior.Write,
    WaitTimeout = TimeSpan.FromSeconds(5),
    LockTables = new Dictionary<string, FbTransactionBehavior> {
     ["LOYALTY_CUS"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite,
     ["SEQ"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite
    }
   });
   // The cashier is checked again inside the transaction, because it may have been disabled after
   // the Online check; exactly one enabled row must match.
   if (await Count(connection, transaction, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", cashierId, cancellation) != 1)
    throw new InvalidOperationException("The cashier is no longer enabled.");
   LoyaltyProfile result;
   if (before is not null) {
    var current = await ReadLoyaltyProfile(connection, transaction, before.Id, cancellation);
    // If the stored row already equals the desired one, an earlier save went through, so it is
    // returned as is. If the stored row differs from before, another station changed it.
    if (current == desired) {
     prepared?.Invoke(current.Id); return current;
    } else if (current != before)
     throw new SaleConflictException("This member was changed at another station. Reopen the member before editing again.");
    else result = desired;
   } else {
    // FIRST 2 is enough to tell no match, one match and several matches apart. An empty card
    // matches nothing through the card test.
    await using (var find = new FbCommand("SELECT FIRST 2 ID FROM LOYALTY_CUS WHERE TELEPHONE=@phone OR (@card<>'' AND LOYALTY=@card)",
     connection, transaction) { CommandTimeout = 5 }) {
     find.Parameters.Add("@phone", FbDbType.VarChar, 10).Value = desired.Phone;
     find.Parameters.Add("@card", FbDbType.VarChar, 20).Value = desired.Card;
     var ids = new List<int>();
     await using (var reader = await find.ExecuteReaderAsync(cancellation))
      while (await reader.ReadAsync(cancellation)) ids.Add(reader.GetInt32(0));
     if (ids.Count > 0) {
      if (ids.Count == 1) {
       var existing = await ReadLoyaltyProfile(connection, transaction, ids[0], cancellation);
       // A single match with the same details counts as this save having already happened.
       if (LoyaltyProfiles.SameDetails(existing, desired)) {
        prepared?.Invoke(existing.Id); return existing;
       } else throw new SaleConflictException("This telephone or loyalty card already belongs to a member. Use Find Member to open that record.");
      } else throw new SaleConflictException("This telephone or loyalty card already belongs to a member. Use Find Member to open that record.");
     }
    }
    int last;
    await using (var maxi = new FbCommand("SELECT FIRST 2 LOYALTY_CUS FROM SEQ", connection, transaction) { CommandTimeout = 5 }) {
     await using var reader = await maxi.ExecuteReaderAsync(cancellation);
     // SEQ must hold exactly one non-null, non-negative value; the second ReadAsync detects an
     // extra row.
     if (!await reader.ReadAsync(cancellation) || reader.IsDBNull(0)) throw new InvalidDataException("The loyalty sequence is missing.");
     last = Convert.ToInt32(reader.GetValue(0));
     if (last < 0 || await reader.ReadAsync(cancellation)) throw new InvalidDataException("The loyalty sequence is invalid or duplicated.");
    }
    await using (var maxi = new FbCommand("SELECT MAX(ID) FROM LOYALTY_CUS", connection, transaction) { CommandTimeout = 5 }) {
     var result0 = await maxi.ExecuteScalarAsync(cancellation); var largest = result0 is null or DBNull ? 0 : Convert.ToInt32(result0);
     // Taking the larger value keeps new ids above every existing row even when SEQ has fallen
     // behind; for example, SEQ 40 and MAX(ID) 45 store 45 and expect 46. At int.MaxValue, last +
     // 1 would overflow.
     last = Math.Max(last, largest); if (last == int.MaxValue) throw new InvalidOperationException("The loyalty member sequence is exhausted.");
     await using (var saveLast = new FbCommand("UPDATE SEQ SET LOYALTY_CUS=@last", connection, transaction) { CommandTimeout = 5 }) {
      saveLast.Parameters.Add("@last", FbDbType.Integer).Value = last;
      if (await saveLast.ExecuteNonQueryAsync(cancellation) != 1) throw new InvalidDataException("The loyalty sequence must have one record.");
      await using var nextId = new FbCommand("EXECUTE PROCEDURE AUTOSEQ('LOYALTY_CUS')", connection, transaction) { CommandTimeout = 5 };
      // Any number other than the stored value plus one means the sequence moved unexpectedly.
      var assigned = Convert.ToInt32(await nextId.ExecuteScalarAsync(cancellation)); if (assigned != last + 1) throw new InvalidDataException("The loyalty sequence returned an unexpected member number.");
      result = desired with { Id = assigned };
     }
    }
   }
   var sql = before is null ? "INSERT INTO LOYALTY_CUS (ID,DESCRIP,TELEPHONE,LOYALTY,STREET,CITY,STATE,ZIP,COUNTRY,EMAIL,BIRTHDAY,DATECREATED) VALUES (@id,@name,@phone,@card,@street,@city,@state,@zip,@country,@email,@birthday,@created)" :
    "UPDATE LOYALTY_CUS SET DESCRIP=@name,STREET=@street,CITY=@city,STATE=@state,ZIP=@zip,COUNTRY=@country,EMAIL=@email,BIRTHDAY=@birthday WHERE ID=@id";
   await using var save = new FbCommand(sql, connection, transaction) { CommandTimeout = 5 };
   save.Parameters.Add("@id", FbDbType.Integer).Value = result.Id;
   Text(save, "@name", result.Name, 40); Text(save, "@street", result.Street, 40); Text(save, "@city", result.City, 20);
   Text(save, "@state", result.State, 3); Text(save, "@zip", result.Zip, 14); Text(save, "@country", result.Country, 20);
   Text(save, "@email", result.Email, 100); save.Parameters.Add("@birthday", FbDbType.Date).Value = result.Birthday ?? (object)DBNull.Value;
   if (before is null) {
    Text(save, "@phone", result.Phone, 10); Text(save, "@card", result.Card, 20);
    save.Parameters.Add("@created", FbDbType.Date).Value = result.CreatedOn ?? (object)DBNull.Value; }
   if (await save.ExecuteNonQueryAsync(cancellation) != 1) throw new SaleConflictException("The loyalty member was not saved exactly once.");
   // Cancellation is checked after the callback, so a cancel at that point leaves the transaction
   // uncommitted.
   prepared?.Invoke(result.Id); cancellation.ThrowIfCancellationRequested();
   // CancellationToken.None keeps a commit that has started from being cut off by cancellation.
   await transaction.CommitAsync(CancellationToken.None);
   return result;
  } catch (FbException) {
   // Only FbException is translated; the message relies on the repeat paths above recognizing an
   // identical stored member.
   throw new IOException("The member's save was not confirmed. Keep this form open and use Check save; an identical saved member will be recognized.");
  }
 }
}
