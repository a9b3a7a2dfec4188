/*
 * Restaurant check operations run on the SQLite sale store: choosing unique check names per
 * station, renaming a saved check, binding a sale to a table, assigning guests to line groups,
 * moving line groups to another check, and reading the centrally managed restaurant setup. Each
 * public change opens its own connection and transaction and checks the order source and owner
 * before writing. Repeats are handled through restaurant_operation rows or order logs. A repeated
 * call with identical arguments returns the saved outcome. The same key with different arguments
 * raises SaleConflictException.
 */
using System.Text;
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;
namespace OblaRo.Storage;
public sealed partial class SqliteSaleStore:IAccountPaymentJournal,ICatalogItemJournal,ICommercialCloseoutOutbox,ICommercialRegisterJournal,ISaleArchiveStore,ISaleStore,ISuspendedSaleStore,IRegisterJournalReader,ICompletedSaleReader,ISaleAuditReader,ISaleFinalizationReader,INamedOrderStore,ILocalCashOutStore,ILocalReceiptReturnStore,IPracticeRegisterStore,ICommercialDeferredCloses,ICommercialDeferredDetails,ICommercialSaleJournal,ICommercialDeferredReceipts,IEwicHistoryReader,IKioskDailyOrderNumbers,INamedKitchenOrderStore,ILegacyNamedOrderStore,IOriginalSuspensionStore,IPaidOutJournal,ICommercialPaymentCorrectionStore,ICommercialReceiptReader,IReceiptDocumentStore,ICommercialRecoveryJournal,IRestaurantSaleStore,IRestaurantGuestPaymentStore,IRestaurantGuestSelectionStore,IRestaurantSplitStore,ICommercialSaleOutbox
{
 /// <summary>
 /// Collects the names of every check still open on the station: named orders in Saved or Editing,
 /// plus sales with no CompletedAt whose status is Open or Tendering. The sale and order being
 /// changed are left out. A requested name must be free. Without one, the generated name gets a
 /// numeric suffix until it is free.
 /// </summary>
 private static string AvailableRestaurantCheckName(SqliteConnection db,SqliteTransaction? tx,int station,string? requested,string generated,Guid? excludeSale=null,Guid? excludeOrder=null)
 {
  var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  using(var c=Command(db,tx,"SELECT json_extract(payload,'$.Header.Restaurant.CheckName') FROM named_order\nWHERE station=$station AND state IN ('Saved','Editing') AND order_id<>$order\nUNION ALL\nSELECT json_extract(payload,'$.Restaurant.CheckName') FROM sale_header\nWHERE station=$station AND sale_id<>$sale AND json_extract(payload,'$.CompletedAt') IS NULL\n  AND json_extract(payload,'$.Status') IN ('Open','Tendering')",("$station",station),("$sale",excludeSale?.ToString()??""),("$order",excludeOrder?.ToString()??"")))
  using(var r=c.ExecuteReader())while(r.Read())if(!r.IsDBNull(0))used.Add(r.GetString(0).Trim());
  if(!string.IsNullOrWhiteSpace(requested))
  {var name=RestaurantRules.Name(requested,"check");if(used.Contains(name))throw new InvalidOperationException("A check with this name is already open. Choose another name or open the existing check.");return name;}
  var generatedName=RestaurantRules.Name(generated,"check");
  // Example: if "Bar" and "Bar 2" are taken, the loop tries "Bar 2", then "Bar 3", and returns
  // "Bar 3". Suffixes start at 2 and each candidate goes through RestaurantRules.Name again.
  for(int copy=2;used.Contains(generatedName);copy++)generatedName=RestaurantRules.Name(generated+" "+copy,"check");
  return generatedName;
 }
 public void RenameSavedRestaurantCheck(SaleSnapshot current,NamedOrderLink order,string name)
 {
  name=RestaurantRules.Name(name,"check");
  var arguments=JsonSerializer.Serialize(new {Station=current.Header.Station,Order=order,Name=name});
  // The key includes the order's id and version, so only one rename can be recorded per order
  // version.
  var key=$"restaurant-rename/{order.Id:N}/{order.Version}";
  using var db=Open();using var tx=db.BeginTransaction();
  // A matching key means this rename already ran. Identical arguments commit and return without
  // writing. Anything else means the check changed underneath the caller.
  using(var c=Command(db,tx,"SELECT arguments FROM restaurant_operation WHERE operation_key=$key",("$key",key)))using(var r=c.ExecuteReader())if(r.Read()){if(r.GetString(0)!=arguments)throw new SaleConflictException("This check changed. Reopen the check list.");r.Close();tx.Commit();return;}
  VerifyOrderSource(db,tx,current);if(current.Header.Order is not null)RequireOrderOwner(db,tx,current);
  // Loads the saved order only at the version the caller saw.
  var stored=AvailableOrder(db,tx,current.Header.Station,order.Id,order.Version);
  RestaurantRules.RequireHoldable(stored);var info=stored.Header.Restaurant??throw new InvalidOperationException("Choose a restaurant check.");
  // Excluding this order lets a check be renamed to its own current name without tripping the
  // duplicate check.
  name=AvailableRestaurantCheckName(db,tx,current.Header.Station,name,name,excludeOrder:order.Id);
  // Both the order link version and the header revision advance, so the old link no longer matches
  // for later renames.
  var next=order with {Version=order.Version+1};var updated=stored with {Header=stored.Header with {Order=next,Revision=stored.Header.Revision+1,Restaurant=info with {CheckName=name}}};
  // The summary row must still carry the exact link the caller passed. A missing row deserializes
  // from "null" and throws InvalidDataException.
  var old=JsonSerializer.Deserialize<NamedOrderSummary>(Scalar(db,tx,"SELECT summary FROM named_order WHERE order_id=$id AND station=$station",("$id",order.Id.ToString()),("$station",current.Header.Station))as string??"null")??throw new InvalidDataException("Invalid saved check summary.");if(old.Order!=order)throw new SaleConflictException("This check changed. Reopen the check list.");
  PersistOrder(db,tx,updated,old with {Order=next},"Saved");
  // The pre-rename snapshot is stored with the arguments, so a retry compares against what was
  // renamed.
  Execute(db,tx,"INSERT INTO restaurant_operation(operation_key,arguments,request_payload,current_sale_id) VALUES($key,$args,$request,$current)",("$key",key),("$args",arguments),("$request",JsonSerializer.Serialize(stored)),("$current",current.Header.SaleId.ToString()));tx.Commit();
 }
 public SaleSnapshot BindRestaurantTable(SaleSnapshot previous,RestaurantTable table,string checkName)
 {
  RestaurantRules.RequireEditable(previous);
  checkName=RestaurantRules.Name(checkName,"check");
  // The name is chosen inside the callback, so the uniqueness query runs in the same transaction
  // as the write.
  return ChangeRestaurantMetadata(previous,"restaurant-bind",JsonSerializer.Serialize(new{Table=table,Name=checkName}),(db,tx)=>
  {
   // Excluding the current sale and its linked order keeps the name usable when the same check is
   // bound again.
   var name=AvailableRestaurantCheckName(db,tx,previous.Header.Station,checkName,checkName,excludeSale:previous.Header.SaleId,excludeOrder:previous.Header.Order?.Id);
   return previous with{Header=previous.Header with{Restaurant=new RestaurantOrderInfo(table.Id,table.Name,table.AreaId,name)}};
  });
 }
 public SaleSnapshot AssignRestaurantGuest(SaleSnapshot previous,Guid lineId,int guest)
 {
  RestaurantRules.RequireEditable(previous);
  if(previous.Header.Restaurant is null)throw new InvalidOperationException("Assign this check to a table first.");
  // Zero is the Host seat. Guests run from 1 to 99.
  if(guest<0||guest>99)throw new ArgumentException("Choose Host or a guest from 1 to 99.");
  var group=RestaurantRules.Group(previous,lineId);
  // Arguments look like the line id in N format, a bar, then the guest, for example "…|3". Every
  // line in the group gets the same guest.
  return ChangeRestaurantMetadata(previous,"restaurant-guest",$"{lineId:N}|{guest}",(_,_)=>
  {
   return previous with{Lines=previous.Lines.Select(x=>group.Contains(x.LineId)?x with{RestaurantGuest=guest}:x).ToArray()};
  });
 }
 /// <summary>
 /// Shared path for metadata-only edits. The key comes from OrderOperationKey for the sale and
 /// action. A replay must match both the argument text and the stored previous snapshot. It then
 /// returns the active sale recorded under the saved sale id.
 /// </summary>
 private SaleSnapshot ChangeRestaurantMetadata(SaleSnapshot previous,string action,string arguments,Func<SqliteConnection,SqliteTransaction,SaleSnapshot>change)
 {
  using var db=Open();using var tx=db.BeginTransaction();var key=OrderOperationKey(previous,action);
  using(var c=Command(db,tx,"SELECT arguments,request_payload,current_sale_id FROM restaurant_operation WHERE operation_key=$key",("$key",key)))using(var r=c.ExecuteReader())if(r.Read()){if(r.GetString(0)!=arguments||!SameSnapshot(r.GetString(1),previous))throw new SaleConflictException("This restaurant change was already saved with different items or options.");var active=r.GetString(2);r.Close();var saved=ReadActive(db,tx,active);tx.Commit();return saved;}
  VerifyOrderSource(db,tx,previous);if(previous.Header.Order is not null)RequireOrderOwner(db,tx,previous);
  // The revision is always set to previous plus one, whatever the callback returned in its header.
  var changed=change(db,tx);var next=changed with{Header=changed.Header with{Revision=previous.Header.Revision+1}};ApplySnapshot(db,tx,previous,next);
  Execute(db,tx,"INSERT INTO restaurant_operation(operation_key,arguments,request_payload,current_sale_id) VALUES($key,$args,$request,$current)",("$key",key),("$args",arguments),("$request",JsonSerializer.Serialize(previous)),("$current",next.Header.SaleId.ToString()));tx.Commit();return next;
 }
 public NamedOrderResult MoveRestaurantLine(SaleSnapshot previous,Guid lineId,RestaurantTable table,NamedOrderLink? target=null)
 {
  RestaurantRules.RequireSplittable(previous);
  var group=RestaurantRules.Group(previous,lineId);
  var arguments=JsonSerializer.Serialize(new{LineId=lineId,Table=table,Target=target});
  using var db=Open();using var tx=db.BeginTransaction();
  // ReplayOrder returns the logged result of an earlier identical move. The transaction commits
  // with no new writes.
  var replay=ReplayOrder(db,tx,previous,"restaurant-move",arguments);if(replay is not null){tx.Commit();return replay;}
  VerifyOrderSource(db,tx,previous);if(previous.Header.Order is not null)RequireOrderOwner(db,tx,previous);
  // The table must exist for the station. Moving onto the check the items came from is refused.
  RequireRestaurantTable(db,tx,previous.Header.Station,table);if(target is not null&&target.Id==previous.Header.Order?.Id)throw new InvalidOperationException("Select a different check for these items.");
  // With no target, a new check is built with a fresh sale id, revision 0 and order version 0. Its
  // generated name is "Check " plus the first four hex digits of the new order id, uppercased.
  var now=DateTimeOffset.UtcNow;var orderId=Guid.NewGuid();var destination=target is null
   ? new SaleSnapshot(previous.Header with{SaleId=Guid.NewGuid(),Revision=0,CreatedAt=now,Order=new NamedOrderLink(orderId,RestaurantRules.InternalOrderName(orderId),now,0),Restaurant=new RestaurantOrderInfo(table.Id,table.Name,table.AreaId,AvailableRestaurantCheckName(db,tx,previous.Header.Station,null,"Check "+orderId.ToString("N")[..4].ToUpperInvariant()))},Array.Empty<DetailLine>())
   : AvailableOrder(db,tx,previous.Header.Station,target.Id,target.Version);
  // An existing target must still be at the caller's version and sit at the chosen table.
  if(target is not null&&(destination.Header.Order!=target||destination.Header.Restaurant?.TableId!=table.Id))throw new SaleConflictException("The destination check changed or belongs to another table.");
  RestaurantRules.RequireCompatible(previous,destination);
  var destinationLines=destination.Lines.ToList();var nextNumber=destinationLines.Select(x=>x.Noline).DefaultIfEmpty(0).Max();
  var moving=previous.Lines.Where(x=>group.Contains(x.LineId)).ToArray();
  var lineNumbers=moving.ToDictionary(x=>x.Noline,_=>++nextNumber);
  var duplicateLine=destinationLines.Select(x=>x.LineId).ToHashSet();
  foreach(var line in moving)
  {
   // A line id already on the destination means the move already happened elsewhere.
   if(!duplicateLine.Add(line.LineId))throw new SaleConflictException("These items already belong to the destination check.");
   destinationLines.Add(line with{Noline=lineNumbers[line.Noline],Nparent=line.Nparent==0?0:lineNumbers[line.Nparent]});
  }
  // The destination order version advances. Both branches give the destination an order link.
  var nextDestination=destination with{Header=destination.Header with{Order=destination.Header.Order! with{Version=destination.Header.Order.Version+1}},Lines=destinationLines.AsReadOnly()};
  var remaining=previous with{Header=previous.Header with{Revision=previous.Header.Revision+1},Lines=previous.Lines.Where(x=>!group.Contains(x.LineId)).ToArray()};
  // All validation, including conserved totals across the four snapshots, finishes before anything
  // is written.
  NamedOrderRules.RequireSale(nextDestination,true,false);RestaurantRules.RequireConservedTotals(previous,destination,remaining,nextDestination);
  var destinationSummary=NamedOrderRules.Summary(nextDestination,now);
  PersistOrder(db,tx,nextDestination,destinationSummary,"Saved",created:target is null);
  if(previous.Header.Order is not null)
  {
   // When no remaining line has Borrador equal to 0, the source order is cancelled and unlinked
   // from the sale. Otherwise it stays Editing, tied to the current sale.
   if(!remaining.Lines.Any(x=>x.Borrador==0)){PersistOrder(db,tx,previous,NamedOrderRules.Summary(previous,now),"Cancelled",created:false);remaining=remaining with{Header=remaining.Header with{Order=null}};}
   else PersistOrder(db,tx,remaining,NamedOrderRules.Summary(remaining,now),"Editing",remaining.Header.SaleId,false);
  }
  ApplySnapshot(db,tx,previous,remaining);
  // The result is logged under the move's arguments so ReplayOrder can return it on a retry.
  var result=new NamedOrderResult(destinationSummary,remaining);LogOrder(db,tx,previous,"restaurant-move",arguments,result);tx.Commit();return result;
 }
 /// <summary>
 /// The station is the primary key, so each station holds one central setup row.
 /// </summary>
 private static void InitializeRestaurantCentral(SqliteConnection db)=>Execute(db,null,"CREATE TABLE IF NOT EXISTS restaurant_central_state (\n  station INTEGER NOT NULL DEFAULT 0 PRIMARY KEY,\n  revision TEXT NOT NULL DEFAULT '',payload_hash TEXT NOT NULL DEFAULT '',payload_hex TEXT NOT NULL DEFAULT '');");
 private static void RequireRestaurantLocalSetup(SqliteConnection db,SqliteTransaction? tx,int station)
 {if(Scalar(db,tx,"SELECT 1 FROM sqlite_master WHERE type='table' AND name='restaurant_central_state'")!=null&&Scalar(db,tx,"SELECT 1 FROM restaurant_central_state WHERE station=$s",("$s",station))!=null)throw new InvalidOperationException("Restaurant setup is managed in BackOffice. Keep using the existing tables while approved changes synchronize.");}
 public RestaurantCentralLocalState? ReadRestaurantCentral(int station)
 {
  // Returns null both when the table does not exist and when the station has no row.
  using var db=Open();if(Scalar(db,null,"SELECT 1 FROM sqlite_master WHERE type='table' AND name='restaurant_central_state'")==null)return null;
  using var c=Command(db,null,"SELECT revision,payload_hash,payload_hex FROM restaurant_central_state WHERE station=$s",("$s",station));using var r=c.ExecuteReader();return r.Read()?new(r.GetString(0),r.GetString(1),r.GetString(2)):null;
 }
}
