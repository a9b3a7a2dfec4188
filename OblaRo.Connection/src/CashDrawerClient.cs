/*
 * Polls a cash drawer sensor through an external helper process on a background loop started by
 * the constructor, and publishes each reading as a signal that State combines with the latest
 * calibration settings. Each pass reloads sensor.json and waits while calibration is required but
 * absent. It then starts the helper, expects a READY line naming the device and sensor, and
 * repeatedly sends READ and parses the HIGH or LOW reply. A failure publishes an unavailable
 * signal carrying the error text, shuts the helper down and retries after the interval until Stop
 * is called.
 */
using System;using System.Diagnostics;using System.IO;using System.Text;using System.Text.Json;using System.Threading;using System.Threading.Tasks;using OblaRo.Core;
namespace OblaRo.Connection;
public sealed class CashDrawerClient{
private readonly string executable,folder,printer;private readonly string[]arguments;private readonly TimeSpan timeout,interval;private readonly bool requireCalibration;
private readonly CancellationTokenSource stop=new();
/// <summary>
/// The loop starts as the last step, after every field is assigned; a null arguments array makes
/// Run use the default helper arguments.
/// </summary>
public CashDrawerClient(string executable,string folder,string printer,string[]?arguments=null,TimeSpan?timeout=null,TimeSpan?interval=null,bool requireCalibration=true){this.executable=executable;this.folder=folder;this.printer=printer;this.arguments=arguments;this.timeout=timeout??TimeSpan.FromSeconds(2);this.interval=interval??TimeSpan.FromSeconds(1);this.requireCalibration=requireCalibration;Completion=Task.Run(Run);}
/// <summary>
/// Until the first reading, the signal has no state and a minimum timestamp.
/// </summary>
private CashDrawerSignal signal=new(null,"","",DateTimeOffset.MinValue,"");
public CashDrawerSignal Signal=>Volatile.Read(ref signal);
public StationHealth State=>CashDrawerStatus.Read(Signal,Volatile.Read(ref settings),DateTimeOffset.UtcNow);
public Task Completion{get;}
public void Stop()=>stop.Cancel();
private CashDrawerSensorSettings settings=new("","",null);
public static string Folder(string stationStore)=>Path.Combine(CustomerDisplayClient.Folder(stationStore),"Drawer");
/// <summary>
/// Writing a temporary file and moving it over sensor.json means the loop never reads a
/// half-written file, and the verified settings take effect at once instead of at the next reload.
/// </summary>
public async Task SaveCalibrationAsync(CashDrawerSignal closed,CashDrawerSignal open){var verified=CashDrawerStatus.Verify(closed,open,DateTimeOffset.UtcNow);await Task.Run(()=>{Directory.CreateDirectory(folder);var path=Path.Combine(folder,"sensor.json");File.WriteAllText(path+".tmp",JsonSerializer.Serialize(verified));File.Move(path+".tmp",path,true);});Volatile.Write(ref settings,verified);}
/// <summary>
/// An oversized file throws outside the inner try, so it ends the whole loop rather than being
/// retried; a null deserialization result falls back to empty settings.
/// </summary>
private async Task Run(){try{while(!stop.IsCancellationRequested){var setup=Path.Combine(folder,"sensor.json");if(File.Exists(setup)){if(new FileInfo(setup).Length>8192)throw new InvalidDataException("Invalid drawer sensor settings.");Volatile.Write(ref settings,JsonSerializer.Deserialize<CashDrawerSensorSettings>(File.ReadAllText(setup))??new(string.Empty,string.Empty,null));}
if(requireCalibration&&settings.OpenHigh is null){await Task.Delay(interval,stop.Token);continue;}
Process? process=null;try{var start=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardInputEncoding=new UTF8Encoding(false),StandardOutputEncoding=Encoding.UTF8,WorkingDirectory=Path.GetDirectoryName(executable)}
// The default arguments pass the printer name as Base64 of its UTF-8 bytes.
;foreach(var a in arguments??["--drawer-monitor",Convert.ToBase64String(Encoding.UTF8.GetBytes(printer))])start.ArgumentList.Add(a);
// The empty stderr handler with BeginErrorReadLine keeps stderr drained so the helper cannot stall
// on a full pipe; a failure to lower its priority is ignored.
process=Process.Start(start)??throw new IOException("The drawer monitor could not start.");process.ErrorDataReceived+=delegate{};process.BeginErrorReadLine();try{process.PriorityClass=ProcessPriorityClass.BelowNormal;}catch(Exception){}
// The handshake must have exactly three tab-separated fields, the last two Base64 UTF-8 text.
var ready=(await Read(process)).Split('\t');if(ready.Length!=3||ready[0]!="READY")throw new IOException("Invalid drawer monitor response.");var device=Decode(ready[1]);var sensorName=Decode(ready[2]);
while(!stop.IsCancellationRequested){await process.StandardInput.WriteLineAsync("READ").WaitAsync(timeout,stop.Token);await process.StandardInput.FlushAsync().WaitAsync(timeout,stop.Token);
// Any reply other than these two exact lines ends this helper run and leads to a restart.
bool state=await Read(process) switch{"SIGNAL\tHIGH"=>true,"SIGNAL\tLOW"=>false,_=>throw new IOException("Invalid drawer sensor response.")};
Volatile.Write(ref signal,new CashDrawerSignal(state,device,sensorName,DateTimeOffset.UtcNow,""));
// Cancellation caused by Stop ends quietly, and a WaitAsync timeout is reported with a fixed
// message.
await Task.Delay(interval,stop.Token);}}catch(OperationCanceledException)when(stop.IsCancellationRequested){}catch(Exception ex){Unavailable(ex is TimeoutException?"The drawer sensor did not respond in time.":ex.Message);}
// Closing stdin asks the helper to exit; if it has not exited within 500 ms, the whole process
// tree is killed.
if(process is not null){try{process.StandardInput.Close();}catch(Exception){}try{await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMilliseconds(500));}catch(Exception){try{if(!process.HasExited)process.Kill(true);}catch(Exception){}}process.Dispose();}
if(stop.IsCancellationRequested)return;
// The finally block publishes a stopped signal whenever the loop ends.
await Task.Delay(interval,stop.Token);}}catch(OperationCanceledException)when(stop.IsCancellationRequested){}catch(Exception ex){Unavailable(ex.Message);}finally{Unavailable("Drawer monitor stopped.");}}
/// <summary>
/// End of output throws, and so does a line starting with ERROR and a tab, using the Base64-decoded
/// text after that six-character prefix as the message.
/// </summary>
private async Task<string> Read(Process process){var line=await process.StandardOutput.ReadLineAsync().WaitAsync(timeout,stop.Token)??throw new IOException("The drawer monitor stopped responding.");if(line.StartsWith("ERROR\t",StringComparison.Ordinal))throw new IOException(Decode(line[6..]));return line;}
/// <summary>
/// Detail longer than 1000 characters is cut to its first 1000.
/// </summary>
private void Unavailable(string detail)=>Volatile.Write(ref signal,new(null,"","",DateTimeOffset.UtcNow,detail.Length>1000?detail[..1000]:detail));
private static string Decode(string value)=>Encoding.UTF8.GetString(Convert.FromBase64String(value));}
