/*
 * Keeps a SQLite sale store's restaurant kitchen print work and restaurant setup in step. Print
 * work rows move between states: a Started row can go back to Pending or finish as Accepted or
 * Review. Accepted rows plus their stored payload and plan are later rechecked before a sale
 * counts as sent to the kitchen. Status readers turn the same rows into cashier text. Area, table
 * and check edits each run in one transaction that checks conditions before writing, so a thrown
 * exception means nothing is committed.
 */
namespace OblaRo.Storage;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Puts a print that could not reach the kitchen connection back in the queue and records a
    /// review entry for it, both in one transaction.
    /// </summary>
    public void DeferUnsentRestaurantPrint(string id, Exception error)
    {
        using SqliteConnection db=Open();using SqliteTransaction tx=db.BeginTransaction();
        // Only a row still in Started returns to Pending, with its next attempt ten seconds from
        // now; a row in any other state matches nothing.
        Execute(db,tx,"UPDATE restaurant_print_work SET state='Pending',next_attempt_at=$next WHERE id=$id AND state='Started'",("$id",id),("$next",DateTimeOffset.UtcNow.AddSeconds(10).ToString("O")));
        SavePaidWorkReview(db,tx,"Restaurant kitchen connection",id,"",error);
        tx.Commit();
    }
    public void FinishRestaurantPrint(string id,string state,uint job=0,Exception? error=null)
    {
        // Pending, Accepted and Review are the only allowed results, and Accepted needs a nonzero
        // job id; for example ("Accepted", 0) or ("Started", 5) throw.
        if(state is not("Pending" or "Accepted" or "Review")||state=="Accepted"&&job==0)throw new ArgumentException("Invalid kitchen print result.");
        using SqliteConnection db=Open();using SqliteTransaction tx=db.BeginTransaction();
        // The expected prior state is Pending for a Pending result and Started otherwise. A
        // Pending result only refreshes a row already queued, while Accepted or Review can only
        // close a Started row.
        Execute(db,tx,"UPDATE restaurant_print_work SET state=$state,job_id=$job,next_attempt_at=$next WHERE id=$id AND state=$expected",("$id",id),("$state",state),("$job",(long)job),("$next",DateTimeOffset.UtcNow.AddSeconds(10).ToString("O")),("$expected",state=="Pending"?"Pending":"Started"));
        // A review entry is added only when an error is passed, and it is committed together with
        // the state change.
        if(error!=null)SavePaidWorkReview(db,tx,"Restaurant kitchen print",id,"",error);
        tx.Commit();
    }
    /// <summary>
    /// Returns true only when every kitchen-routed line of the sale has accepted print evidence
    /// that still matches its stored hashes and identity. Evidence that no longer matches throws
    /// instead of returning false.
    /// </summary>
    public bool RestaurantKitchenPrintAccepted(SaleSnapshot sale)
    {
        // Builds one (route, line id) pair per route that includes each line. Lines with nonzero
        // Borrador and lines removed by an edit are skipped, so a line sent to two routes needs
        // two confirmations.
        var expected=KitchenRoutes.All.SelectMany(route=>sale.Lines.Where(line=>line.Borrador==0&&!line.ModifierRemovedByEdit&&KitchenRoutes.Includes(line,route)).Select(line=>(route,line.LineId))).ToHashSet();
        // A sale with nothing routed to the kitchen counts as not accepted.
        if(expected.Count==0)return false;
        using SqliteConnection evidence=Open();
        // Line ids go in as one JSON array that json_each expands in SQL, so any number of ids
        // binds as a single parameter.
        var ids=JsonSerializer.Serialize(expected.Select(x=>x.LineId.ToString()).Distinct());
        // Only Accepted work with a positive job id, on the sale's station and on the same route
        // as the line row, can count as evidence.
        using var rows=Command(evidence,null,"SELECT l.route,l.line_id,w.payload,w.payload_hash,w.plan,w.plan_hash,w.job_id\nFROM restaurant_print_line l JOIN restaurant_print_work w ON w.id=l.work_id\nWHERE l.station=$station AND w.station=$station AND l.route=w.route\n  AND w.state='Accepted' AND w.job_id>0\n  AND l.line_id IN (SELECT value FROM json_each($ids))",("$station",sale.Header.Station),("$ids",ids));using var read=rows.ExecuteReader();
        while(read.Read()){
            var payload=read.GetString(2);var planBytes=read.IsDBNull(4)?"":read.GetString(4);
            // Both hashes are recomputed from the stored text. A missing plan or plan hash is
            // treated the same as a changed one.
            if(ContentHash(payload)!=read.GetString(3)||planBytes.Length==0||read.IsDBNull(5)||ContentHash(planBytes)!=read.GetString(5))throw new InvalidDataException("Kitchen acceptance evidence changed.");
            var routedSale=JsonSerializer.Deserialize<SaleSnapshot>(payload)??throw new InvalidDataException("Kitchen snapshot missing.");
            var plan=JsonSerializer.Deserialize<ReceiptOutputPlan>(planBytes)??throw new InvalidDataException("Kitchen destination missing.");
            KitchenRoute route=(KitchenRoute)read.GetInt32(0);Guid lineId=Guid.Parse(read.GetString(1));
            // The stored snapshot must be from the same station, the plan must belong to that sale
            // and to this route's channel with a device and non-empty bytes, and the line must
            // still be routed there.
            if(routedSale.Header.Station!=sale.Header.Station||plan.SaleId!=routedSale.Header.SaleId||plan.Channel!=KitchenRoutes.Channel(route)||plan.Device==null||plan.Bytes.Length==0||!routedSale.Lines.Any(x=>x.LineId==lineId&&KitchenRoutes.Includes(x,route)))throw new InvalidDataException("Kitchen acceptance identity changed.");
            // Removing a pair that is not expected, or that is already removed, does nothing, so
            // duplicate or extra evidence rows are harmless.
            _=expected.Remove((route,lineId));
        }
        // Any pair left over means at least one routed line has no verified acceptance.
        return expected.Count==0;
    }
    /// <summary>
    /// Reads the states of the station's most recent print batch, meaning every route row that
    /// shares the newest created_at.
    /// </summary>
    public string ReadRestaurantPrintNotice(int station)
    {
        using SqliteConnection db=Open();using var c=Command(db,null,"SELECT state FROM restaurant_print_work WHERE station=$station AND created_at=(SELECT MAX(created_at) FROM restaurant_print_work WHERE station=$station) ORDER BY route",("$station",station));using var r=c.ExecuteReader();var states=new List<string>();while(r.Read())states.Add(r.GetString(0));
        // Checks run in order Review, Started, Pending. For states {Accepted, Pending} the text is
        // "queued"; only a batch with none of the three gets "data accepted".
        return states.Count==0?"Kitchen printer: no new ticket requested":states.Contains("Review")?"Kitchen printer: output not confirmed · Check printer before reprinting":states.Contains("Started")?"Kitchen printer: connecting / sending…":states.Contains("Pending")?"Kitchen printer: queued · Waiting for connection":"Kitchen printer: data accepted · Paper output not confirmed";
    }
    /// <summary>
    /// Builds printer, sale receipt and kitchen texts for one sale from the receipt output records
    /// and the paid output work outcomes.
    /// </summary>
    public SaleOutputStatus ReadSaleOutputStatus(Guid saleId)
    {
        using var db=Open();
        // Reads a channel's work outcome; a missing row gives an empty string.
        string Work(ReceiptOutputChannel channel)=>Scalar(db,null,"SELECT outcome FROM commercial_paid_output_work WHERE sale_id=$id AND channel=$channel",("$id",saleId.ToString()),("$channel",(int)channel)) as string ?? "";
        // The variable customer holds the Kitchen channel record and kitchen holds the
        // KitchenSecond record; the text below uses them in that sense.
        var receipt=ReadReceiptOutput(saleId,ReceiptOutputChannel.Receipt);var customer=ReadReceiptOutput(saleId,ReceiptOutputChannel.Kitchen);var kitchen=ReadReceiptOutput(saleId,ReceiptOutputChannel.KitchenSecond);
        // The first kitchen text starts from the Kitchen record and work outcome, and may be
        // replaced by the earlier-send check below.
        string kitchenText=ReceiptOutput(customer,Work(ReceiptOutputChannel.Kitchen),false);
        // A completed first-kitchen job with no receipt record of its own falls back to the
        // kitchen print rows for this restaurant sale's lines. This tells the cashier whether an
        // earlier send already covered them, so a second ticket is not printed.
        if(customer==null&&Work(ReceiptOutputChannel.Kitchen)=="Completed"){var posting=ReadPosting(saleId);if(posting?.Sale.Snapshot.Header.Restaurant!=null){var ids=JsonSerializer.Serialize(posting.Sale.Snapshot.Lines.Select(x=>x.LineId.ToString()));using var states=Command(db,null,"SELECT DISTINCT w.state FROM restaurant_print_work w JOIN restaurant_print_line l ON l.work_id=w.id WHERE l.station=$station AND l.line_id IN (SELECT value FROM json_each($ids))",("$station",posting.Sale.Snapshot.Header.Station),("$ids",ids));using var reader=states.ExecuteReader();var values=new List<string>();while(reader.Read())values.Add(reader.GetString(0));if(values.Count>0)kitchenText=values.Contains("Review")?"Earlier Send: output unconfirmed · Check printer":values.Any(x=>x!="Accepted")?"Earlier Send: kitchen printing pending":"Earlier Send: data accepted · No duplicate ticket";}}
        // Printer text depends only on the Receipt channel record's state: Spooled, Started, or
        // anything else including no record.
        string printerText=receipt!=null&&receipt.State==ReceiptOutputState.Spooled?"Output session finished · Connection closed":receipt!=null&&receipt.State==ReceiptOutputState.Started?"Connection / output unconfirmed":"No active printer connection";
        string saleText=ReceiptOutput(receipt,Work(ReceiptOutputChannel.Receipt),true);
        // Kitchen 2 text is added only when it has a record or its work outcome is Pending, Review
        // or Ignored.
        if(kitchen!=null||Work(ReceiptOutputChannel.KitchenSecond) is "Pending" or "Review" or "Ignored")kitchenText+=" · Kitchen 2: "+ReceiptOutput(kitchen,Work(ReceiptOutputChannel.KitchenSecond),false);
        return new(printerText,saleText,kitchenText);
    }
    /// <summary>
    /// Rejects the edit when the stored name for this area id differs from the one the caller saw.
    /// A deleted area reads as null and fails the same way.
    /// </summary>
    static void RequireRestaurantArea(SqliteConnection db,SqliteTransaction? tx,int station,RestaurantArea area){
        if(Scalar(db,tx,"SELECT name FROM restaurant_area WHERE station=$station AND area_id=$id",
            ("$station",station),("$id",area.Id))as string!=area.Name)
            throw new SaleConflictException("This area changed. Reopen Setup before saving.");
    }

    public void UpdateRestaurantArea(int station,RestaurantArea previous,string name){
        // The name is normalized first, so the duplicate check and the update both use the stored
        // form.
        name=RestaurantRules.Name(name,"area");using var db=Open();using var tx=db.BeginTransaction();
        RequireRestaurantLocalSetup(db,tx,station);RequireRestaurantArea(db,tx,station,previous);
        // Case-insensitive match against the station's other areas; the area itself is excluded,
        // so changing only the letter case is allowed.
        if(Scalar(db,tx,"SELECT 1 FROM restaurant_area WHERE station=$station AND name=$name COLLATE NOCASE AND area_id<>$id",
            ("$station",station),("$name",name),("$id",previous.Id))!=null)
            throw new InvalidOperationException("An area with that name already exists.");
        Execute(db,tx,"UPDATE restaurant_area SET name=$name WHERE station=$station AND area_id=$id",
            ("$name",name),("$station",station),("$id",previous.Id));tx.Commit();
    }

    /// <summary>
    /// Deletes an area only when it has no tables, no open saved or suspended check and is not on
    /// the current check.
    /// </summary>
    public void DeleteRestaurantArea(int station,RestaurantArea previous){
        using var db=Open();using var tx=db.BeginTransaction();RequireRestaurantLocalSetup(db,tx,station);
        RequireRestaurantArea(db,tx,station,previous);
        // Any one table in the area is enough to block deletion.
        if(Scalar(db,tx,"SELECT 1 FROM restaurant_table WHERE station=$station AND area_id=$id LIMIT 1",
            ("$station",station),("$id",previous.Id))!=null)
            throw new InvalidOperationException("Move or delete this area's tables before deleting the area.");
        RequireNoSavedRestaurantChecks(db,tx,station,x=>x.AreaId==previous.Id);
        // The station's current sale header is read from sale_header; a payload that does not
        // parse throws and aborts the deletion.
        var header=Scalar(db,tx,"SELECT payload FROM sale_header WHERE station=$station",("$station",station))as string;
        if(header!=null&&(JsonSerializer.Deserialize<SaleHeader>(header)??throw new InvalidDataException("Invalid current check.")).Restaurant?.AreaId==previous.Id)
            throw new InvalidOperationException("This area is still assigned to the current check.");
        // Inserts a setup state row for the station if none exists; an existing row is left as is.
        Execute(db,tx,"INSERT OR IGNORE INTO restaurant_setup_state(station) VALUES($station)",("$station",station));
        Execute(db,tx,"DELETE FROM restaurant_area WHERE station=$station AND area_id=$id",("$station",station),("$id",previous.Id));tx.Commit();
    }

    /// <summary>
    /// Scans Saved or Editing named orders and suspended sales not yet recalled, and throws on the
    /// first restaurant info the predicate matches. Checks without restaurant info are skipped.
    /// </summary>
    static void RequireNoSavedRestaurantChecks(SqliteConnection db,SqliteTransaction? tx,int station,Func<RestaurantOrderInfo,bool> matches){
        using var orders=Command(db,tx,
            "SELECT payload FROM named_order WHERE station=$station AND state IN ('Saved','Editing')\nUNION ALL SELECT payload FROM suspended_sale WHERE station=$station AND recalled_at IS NULL",
            ("$station",station));using var reader=orders.ExecuteReader();
        while(reader.Read()){var order=(JsonSerializer.Deserialize<SaleSnapshot>(reader.GetString(0))??throw new InvalidDataException("Invalid saved check.")).Header.Restaurant;if(order!=null&&matches(order))throw new InvalidOperationException("This table or area has an open check. Finish its checks before editing or deleting it.");}
    }

    /// <summary>
    /// A null replacement deletes the expected table; otherwise the same table id is updated with
    /// the new area, name and seats.
    /// </summary>
    public SaleSnapshot ChangeRestaurantTable(SaleSnapshot previous,RestaurantTable expected,RestaurantTable? replacement){
        if(replacement!=null){
            if(replacement.Id!=expected.Id)throw new ArgumentException("Keep the original table identity.");
            replacement=replacement with{Name=RestaurantRules.Name(replacement.Name,"table")};
            // Seats are checked after the name is normalized; 0 or 100 throws, and 1 to 99 pass.
            if(replacement.Seats is<1 or>99)throw new ArgumentException("Enter a seat count from 1 to 99.");
        }
        int station=previous.Header.Station;using var db=Open();using var tx=db.BeginTransaction();
        RequireRestaurantLocalSetup(db,tx,station);
        VerifyOrderSource(db,tx,previous);
        RequireRestaurantTable(db,tx,station,expected);
        var next=previous;
        // Deleting is blocked by saved checks on this table; the current sale is handled below.
        if(replacement==null){
            RequireNoSavedRestaurantChecks(db,tx,station,x=>x.TableId==expected.Id);
            // If the current sale is on this table, it may be detached only while editable,
            // unlinked to an order and holding no line with Borrador 0. It then loses its
            // restaurant info and its revision goes up by one.
            if(previous.Header.Restaurant?.TableId==expected.Id){
                RestaurantRules.RequireEditable(previous);
                if(previous.Header.Order!=null||previous.Lines.Any(x=>x.Borrador==0))throw new InvalidOperationException("This table has a current check. Finish it before deleting the table.");
                next=previous with{Header=previous.Header with{Restaurant=null,Revision=previous.Header.Revision+1}};
            }
            Execute(db,tx,"DELETE FROM restaurant_table WHERE station=$station AND table_id=$id",
                ("$station",station),("$id",expected.Id));
        }else{
            // The target area must exist on this station, so a table cannot be moved into a
            // deleted area.
            if(Scalar(db,tx,"SELECT 1 FROM restaurant_area WHERE station=$station AND area_id=$area",
                ("$station",station),("$area",replacement.AreaId))==null)
                throw new SaleConflictException("Select an existing area for this station.");
            // Table names are unique per area, ignoring case, excluding this table.
            if(Scalar(db,tx,"SELECT 1 FROM restaurant_table WHERE station=$station AND area_id=$area AND name=$name COLLATE NOCASE AND table_id<>$id",
                ("$station",station),("$area",replacement.AreaId),("$name",replacement.Name),("$id",expected.Id))!=null)
                throw new InvalidOperationException("A table with that name already exists in this area.");
            Execute(db,tx,"UPDATE restaurant_table SET area_id=$area,name=$name,seats=$seats WHERE station=$station AND table_id=$id",
                ("$area",replacement.AreaId),("$name",replacement.Name),("$seats",replacement.Seats),
                ("$station",station),("$id",expected.Id));
        }
        // next is a new record only when the current sale was detached, so the snapshot is written
        // only in that case.
        if(!ReferenceEquals(next,previous))ApplySnapshot(db,tx,previous,next);
        tx.Commit();return next;
    }

    /// <summary>
    /// Creates a new empty Saved check for a table. The current sale stays current with its
    /// revision bumped by one.
    /// </summary>
    public NamedOrderResult CreateRestaurantCheck(SaleSnapshot previous,RestaurantTable table,string? name){
        RestaurantRules.RequireEditable(previous);
        name=string.IsNullOrWhiteSpace(name)?null:RestaurantRules.Name(name,"check");
        // The request hash is the JSON of table and name. ReplayOrder uses it so a repeated
        // identical request returns the logged result instead of creating a second check.
        var requestHash=JsonSerializer.Serialize(new{table,name});
        using var db=Open();using var tx=db.BeginTransaction();
        var replay=ReplayOrder(db,tx,previous,"restaurant-create-check",requestHash);
        if(replay!=null){tx.Commit();return replay;}
        VerifyOrderSource(db,tx,previous);
        // Ownership is checked only when the current sale is already linked to an order.
        if(previous.Header.Order!=null)RequireOrderOwner(db,tx,previous);
        RequireRestaurantTable(db,tx,previous.Header.Station,table);
        var now=DateTimeOffset.UtcNow;var checkId=Guid.NewGuid();
        var order=new NamedOrderLink(checkId,RestaurantRules.InternalOrderName(checkId),now,1);
        // The fallback name is "Check " plus the first four hex digits of the new id in upper
        // case, for example "Check 3F2A". It and the requested name go to
        // AvailableRestaurantCheckName.
        var internalCheckName=AvailableRestaurantCheckName(db,tx,previous.Header.Station,name,"Check "+checkId.ToString("N")[..4].ToUpperInvariant());
        var restaurant=new RestaurantOrderInfo(table.Id,table.Name,table.AreaId,internalCheckName);
        // The new check gets a fresh sale id, revision 1 and status Open. It copies station,
        // cashier, taxes, fee, gratuity and customer, and uses CarHop service when the current
        // sale had no restaurant info.
        var header=new SaleHeader(Guid.NewGuid(),previous.Header.Station,previous.Header.Cashier,0,now,previous.Header.Taxes,
            1,0,"Open",null,null,null,null,null,null,null,null)
        {Order=order,Restaurant=restaurant,ValueFeeC=previous.Header.ValueFeeC,RestaurantGratuity=previous.Header.RestaurantGratuity,
            Customer=previous.Header.Customer,Service=previous.Header.Restaurant==null?SaleService.CarHop:previous.Header.Service};
        // The check starts with no lines and must pass the named-order sale rules before it is
        // persisted.
        var check=new SaleSnapshot(header,[]);NamedOrderRules.RequireSale(check,false,false);
        var summary=NamedOrderRules.Summary(check,now);
        PersistOrder(db,tx,check,summary,"Saved",null,true);
        var adopted=previous with{Header=previous.Header with{Revision=previous.Header.Revision+1}};
        ApplySnapshot(db,tx,previous,adopted);var result=new NamedOrderResult(summary,adopted);
        // The result is logged under the same operation name and hash that ReplayOrder looks up.
        LogOrder(db,tx,previous,"restaurant-create-check",requestHash,result);tx.Commit();return result;
    }
}
