/*
 * Builds the kitchen printout bytes for a confirmed saved order, checks a stored plan against that
 * order, and summarizes print status per route. Create renders from the saved preparation
 * snapshot, and Validate compares a plan with a fresh Create for the same device and route.
 */
using System.Globalization;

namespace OblaRo.Core;

public sealed record OriginalOrderKitchenPlan(Guid SaveId,ReceiptDevice Device,byte[] Bytes,KitchenRoute Route=KitchenRoute.First);
public static class OriginalOrderKitchen
{
 public static OriginalOrderKitchenPlan Create(SavedOriginalOrder saved,ReceiptDevice device,KitchenRoute route=KitchenRoute.First){saved.Validate();if(KitchenTicket.Lines(saved.PreparationSnapshot,route).Count==0)throw new InvalidOperationException("This saved order has no new items for the selected kitchen.");return new(saved.Command.Id,device,KitchenPaper.Build(saved.PreparationSnapshot,saved.Origin.Number.ToString(CultureInfo.InvariantCulture),saved.Command.RequestedAt,device,route),route);}
 /// <summary>
 /// Rejects a plan whose SaveId differs, whose payload is empty or over 1048576 bytes, or whose
 /// bytes differ from a rebuild.
 /// </summary>
 public static void Validate(OriginalOrderKitchenPlan plan,SavedOriginalOrder saved){if(plan.SaveId!=saved.Command.Id||plan.Bytes is null||plan.Bytes.Length==0||plan.Bytes.Length>1048576||!plan.Bytes.SequenceEqual(Create(saved,plan.Device,plan.Route).Bytes))throw new InvalidDataException("The kitchen preparation does not match this confirmed saved order.");}
}
public sealed record OriginalOrderTicket(SavedOriginalOrder Saved,OriginalOrderKitchenOutput Kitchen)
{
 public OriginalOrderKitchenOutput? KitchenSecond{get;init;}
 /// <summary>
 /// Only routes with ticket lines are listed; a missing output or a state other than Started or
 /// Spooled shows Waiting or Manual copy available, depending on PrintKitchenOnSave.
 /// </summary>
 public string PreparationStatus => string.Join(" · ",KitchenRoutes.All.Where(route=>KitchenTicket.Lines(Saved.PreparationSnapshot,route).Count>0).Select(route=>{var output=route==KitchenRoute.First?Kitchen:KitchenSecond;return KitchenRoutes.Caption(route)+": "+(output?.State switch{ReceiptOutputState.Started=>"Check printer · Confirmation pending",ReceiptOutputState.Spooled=>"Sent",_=>Saved.PrintKitchenOnSave?"Waiting":"Manual copy available"});}));
}
