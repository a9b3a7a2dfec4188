/*
 * Holds receipt printer settings: queue name, model, port, cut, drawer-kick and logo options, plus
 * optional serial settings, all serializable as JSON.
 */
namespace OblaRo.Core;
using System.Text; using System.Text.Json.Serialization;
/// <summary>
/// AutoDetectSeikoUsb is never serialized. It is true only for model 2 on virtual port 0 when the
/// device is not restricted to its configured queue and the name is not a Bluetooth alias.
/// </summary>
public sealed record ReceiptDevice(string PrinterName,int Model,int VirtualPort,bool Cut,string KickExpression,string CutExpression,bool LogoEnabled=false,bool LogoFirst=true)
{ [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public SerialReceiptSettings? Serial{get;init;} public bool UseConfiguredQueueOnly{get;init;} [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)] public bool KitchenStationFallback{get;init;} [JsonIgnore] public bool AutoDetectSeikoUsb=>Model==2 && VirtualPort==0 && !UseConfiguredQueueOnly && !BluetoothPrinterTarget.IsAlias(PrinterName); }
