/*
 * Provides the drawing pieces for a sign-in screen and the session object that a successful
 * sign-in produces. Two elements repaint themselves from a 30-per-second dispatcher timer: a
 * rotating accent arc and a backdrop of rings and orbiting dots. Each pauses its timer and
 * stopwatch whenever it is hidden, unloaded, switched off or disposed, or when motion is disabled.
 * OriginalPosSession takes a read login connection and an employee code, and re-checks the
 * connection source around each database step. It then validates the DB and DBSALE targets, signs
 * the employee in, loads the register, and derives a journal path, a settings key and an identity
 * hash.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Automation;
using Button = System.Windows.Controls.Button;
using Microsoft.Win32;
using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Remote;
using OblaRo.Storage;
using OblaRo.Sync;
using System.Windows.Threading;
namespace OblaRo.Wpf
{
internal static class OriginalLoginVisuals
{
    internal static Brush Radial(string first, string middle, string last, double stop, double originY, double radius)
    {
        // Centre and gradient origin coincide, so the gradient is symmetric around (0.5, originY).
        // Each key must resolve to a SolidColorBrush or the casts throw. Freezing makes the brush
        // immutable and shareable.
        var brush = new RadialGradientBrush{Center=new Point(.5,originY),GradientOrigin=new Point(.5,originY),RadiusX=radius,RadiusY=radius};
        brush.GradientStops.Add(new GradientStop(((SolidColorBrush)Ui.Brush(first)).Color,0));
        brush.GradientStops.Add(new GradientStop(((SolidColorBrush)Ui.Brush(middle)).Color,stop));
        brush.GradientStops.Add(new GradientStop(((SolidColorBrush)Ui.Brush(last)).Color,1));
        brush.Freeze();
        return brush;
    }
}

internal sealed class OriginalLoginProgress:FrameworkElement,IDisposable
{
    /// <summary>
    /// 1000/30 gives about 33.3 ms, so roughly 30 repaints per second; Background priority lets
    /// input and layout run first.
    /// </summary>
    readonly DispatcherTimer _clock=new(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(1000d/30)};
    /// <summary>
    /// The angle is computed from this stopwatch, so pausing it freezes the rotation, which resumes
    /// from the same angle rather than jumping.
    /// </summary>
    readonly Stopwatch _elapsed=new();
    bool _running,_disposed;
    internal bool IsRunning { get=>_running; set { _running=value; Update(); } }
    internal OriginalLoginProgress()
    { IsHitTestVisible=false;_clock.Tick+=Tick;IsVisibleChanged += (_, _) => Update();Loaded += (_, _) => Update();Unloaded += (_, _) => _clock.Stop(); }
    void Update()
    {
        if(_disposed)return;
        // All four conditions must hold, so with client-area animation turned off in Windows the
        // arc is drawn motionless.
        if(_running&&IsVisible&&IsLoaded&&SystemParameters.ClientAreaAnimation)
        { _elapsed.Start();_clock.Start(); }
        else { _clock.Stop();_elapsed.Stop(); }
        // Repaints once in either branch so a stopped indicator still shows its last angle.
        InvalidateVisual();
    }
    void Tick(object? sender,EventArgs e)=>InvalidateVisual();
    protected override void OnRender(DrawingContext drawing)
    {
        // Subtracting 3 keeps the 2-pixel pen inside the bounds; a 40 by 30 element gives radius
        // 13.5.
        double radius=Math.Max(0,(Math.Min(ActualWidth,ActualHeight)-3)/2);
        if(radius<=0)return;
        Point center=new(ActualWidth/2,ActualHeight/2);
        // One full turn every 0.9 seconds; after 0.45 s the angle is 180.
        double angle=(_elapsed.Elapsed.TotalSeconds/.9)*360;
        drawing.PushTransform(new RotateTransform(angle,center.X,center.Y));
        var geometry=new StreamGeometry();
        using(var g=geometry.Open())
        { g.BeginFigure(new Point(center.X+radius,center.Y),false,false);g.ArcTo(new Point(center.X,center.Y-radius),new Size(radius,radius),0,true,SweepDirection.Clockwise,true,false); }
        geometry.Freeze();
        // FindResource throws if no "Accent" resource is reachable from this element.
        drawing.DrawGeometry(null,new Pen((Brush)FindResource("Accent"),2),geometry);
        drawing.Pop();
    }
    public void Dispose()
    {
        if(_disposed)return;
        _disposed=true;_clock.Stop();_clock.Tick-=Tick;_elapsed.Stop();
    }
}

internal sealed class OriginalLoginAmbient:FrameworkElement,IDisposable
{
    readonly DispatcherTimer _timer=new(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(1000d/30)};
    readonly Stopwatch _elapsed=new();
    /// <summary>
    /// Ring alphas are 20, 16 and 12, so each outer ring is fainter.
    /// </summary>
    readonly Pen[] _rings=Enumerable.Range(0,3).Select(i=>{var pen=new Pen(Frozen(Color.FromArgb((byte)(20-i*4),65,140,199)),1);pen.Freeze();return pen;}).ToArray();
    readonly Brush _red=Frozen(Color.FromArgb(85,241,85,72)),_blue=Frozen(Color.FromArgb(95,68,166,219));
    bool _active=true,_disposed;
    internal bool Active { get=>_active; set { _active=value;Update(); } }
    internal OriginalLoginAmbient()
    { IsHitTestVisible=false;_timer.Tick+=Tick;Loaded += (_, _) => Update();Unloaded += (_, _) => _timer.Stop();IsVisibleChanged += (_, _) => Update(); }
    static Brush Frozen(Color color){var brush=new SolidColorBrush(color);brush.Freeze();return brush;}
    void Update()
    {
        if(_disposed)return;
        if(IsVisible&&IsLoaded&&_active&&Ui.MotionEnabled) { _elapsed.Start();_timer.Start(); }
        else { _elapsed.Stop();_timer.Stop(); }
        InvalidateVisual();
    }
    void Tick(object? sender,EventArgs e)=>InvalidateVisual();
    protected override void OnRender(DrawingContext drawing)
    {
        // Unlike the progress arc, nothing at all is drawn when motion is disabled.
        if(!Ui.MotionEnabled)return;
        double min=Math.Min(ActualWidth,ActualHeight);if(min<=0)return;
        // Phase advances one full cycle every 80 seconds.
        Point c=new(ActualWidth/2,ActualHeight/2);double phase=_elapsed.Elapsed.TotalSeconds*Math.PI*2/80;
        // Ring radii are 0.30, 0.38 and 0.46 of the shorter side, squashed vertically to 0.62.
        for(int i=0;i<3;i++){double r=min*(0.3+i*.08);drawing.DrawEllipse(null,_rings[i],c,r,r*.62);}
        for(int i=0;i<24;i++)
        {
            // Steps of 2.39996 radians spread the 24 dots without lining up; even dots turn
            // forward, odd ones backward at 0.6 speed. Orbits fall in five bands from 0.30 to
            // 0.444 of the shorter side. Dot radius is min/270 clamped to 1..3, so 540 gives 2.
            double angle=i*2.39996+phase*(i%2==0?1:-.6),orbit=min*(.3+i%5*.036),radius=Math.Clamp(min/270,1,3);
            // Dots 0, 7, 14 and 21 are red, the rest blue; vertical offset is flattened to 0.65.
            drawing.DrawEllipse(i%7==0?_red:_blue,null,new Point(c.X+Math.Cos(angle)*orbit,c.Y+Math.Sin(angle)*orbit*.65),radius,radius);
        }
    }
    public void Dispose()
    { if(_disposed)return;_disposed=true;_timer.Stop();_timer.Tick-=Tick;_elapsed.Stop(); }
}

internal sealed record OriginalPosSession(MsiInstallation Source,CashierIdentity Cashier,FirebirdPosCatalog Catalog,PosInstallation Installation,string Identity)
{
    /// <summary>
    /// AuthenticateAsync overwrites this with the connection's station.
    /// </summary>
    public int Station { get; private init; } = Source.Configuration.Station;
    public OriginalUserSettings UserSettings { get; private init; } = null!;
    public string LastProductListKey { get; private init; } = null!;
    internal string RestaurantMetadataJournal { get; private init; } = "";
    /// <summary>
    /// The preparation starts only on the first call, and every later call shares the same task.
    /// WaitAsync cancels only the caller's wait, not the preparation itself.
    /// </summary>
    Lazy<Task<OriginalCommercialConnection>> _commercial = null!;
    public Task<OriginalCommercialConnection> PrepareCommercialConnectionAsync(CancellationToken cancellation)
        => _commercial.Value.WaitAsync(cancellation);

    /// <summary>
    /// A non-empty OBLARO_MSI_PATH environment variable takes precedence over the profile default.
    /// </summary>
    public static string DefaultMsiPath()
        => Environment.GetEnvironmentVariable("OBLARO_MSI_PATH") is { Length:>0 } path
            ? path
            : OriginalConnectionProfile.DefaultMsiPath();

    public static async Task<OriginalPosSession> AuthenticateAsync(string path,string code,CancellationToken ct)
        => await AuthenticateAsync(await OriginalLoginConnection.ReadAsync(path,ct),code,ct);
    internal static async Task<bool> EmployeeTableEmptyAsync(OriginalLoginConnection connection,CancellationToken ct)
    {
        // The source is checked before and after the query, so a configuration change during the
        // call surfaces as a failure.
        await connection.Source.EnsureUnchangedAsync(ct);
        // Single throws unless exactly one target is named DB.
        var db=connection.Targets.Single(target=>target.Name=="DB").Address;
        bool empty=await Task.Run(()=>new FirebirdEmployeeBootstrap(db,connection.Credentials).IsEmptyAsync(ct),ct);
        await connection.Source.EnsureUnchangedAsync(ct);return empty;
    }
    internal static async Task<bool> EmployeeAccessMissingAsync(OriginalLoginConnection connection,CancellationToken ct)
    {
        await connection.Source.EnsureUnchangedAsync(ct);
        var db=connection.Targets.Single(target=>target.Name=="DB").Address;
        bool missing=await Task.Run(()=>new FirebirdEmployeeBootstrap(db,connection.Credentials).NeedsAccessRecoveryAsync(ct),ct);
        await connection.Source.EnsureUnchangedAsync(ct);
        return missing;
    }
    internal static async Task<CashierIdentity> CreateDefaultEmployeeAsync(OriginalLoginConnection connection,CancellationToken ct)
    {
        await connection.Source.EnsureUnchangedAsync(ct);
        var db=connection.Targets.Single(target=>target.Name=="DB").Address;
        var employee=await Task.Run(()=>new FirebirdEmployeeBootstrap(db,connection.Credentials).CreateDefaultAsync(ct),ct);
        await connection.Source.EnsureUnchangedAsync(ct);
        return employee;
    }
    internal static async Task<OriginalPosSession> AuthenticateAsync(
        OriginalLoginConnection connection,string code,CancellationToken ct)
    {
        var source=connection.Source;var settings=connection.Settings;var targets=connection.Targets;
        var credentials=connection.Credentials;int station=connection.Station;
        await source.EnsureUnchangedAsync(ct);
        // Stations outside 1..99 are rejected before any database work.
        if(station is<1 or>99)
            throw new InvalidOperationException("Select an installed register with a station number from 1 to 99.");
        // Both targets are marked required; a missing or duplicated name makes the count differ
        // from 2.
        var required=targets.Where(t=>t.Name is"DB" or "DBSALE").Select(t=>t with{Required=true}).ToArray();
        if(required.Length!=2)
            throw new InvalidDataException("The working database connections are incomplete.");
        var health=await Task.Run(()=>new ConnectionHealthChecker().CheckAsync(required,credentials,ct),ct);
        // A health result with CanConfigure set aborts sign-in, and its Message becomes the
        // exception text.
        if(health.CanConfigure)throw new InvalidOperationException(health.Message);
        var db=targets.Single(t=>t.Name=="DB").Address;
        var sales=targets.Single(t=>t.Name=="DBSALE").Address;
        // A null result from sign-in means the code was not accepted.
        var identity=await Task.Run(()=>
            new EmployeeSignIn(new FirebirdEmployeeLookup(db,credentials)).AuthenticateAsync(code,ct),ct)
            ?? throw new InvalidOperationException("The employee key is not valid for POS access.");
        var catalog=new FirebirdPosCatalog(db,credentials,sales,fingerprintStation:station);
        var installation=await Task.Run(()=>catalog.LoadCashierAsync(station,ct),ct);
        await source.EnsureUnchangedAsync(ct);
        // The gateway is built only to read its TargetId, which names the journal file.
        string saleTarget=new FirebirdSaleGateway(
            db,sales,credentials,true).TargetId;
        string journal=Path.Combine(OriginalConnectionProfile.ProgramDirectory,"Data",
            $"pos01-commercial-{saleTarget}-{station}.sqlite");
        // Key is "product-list-start-" plus the first 20 hex characters (10 bytes) of SHA-256 over
        // the upper-cased journal path, so paths differing only in case share a key.
        string startKey="product-list-start-"+Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(journal.ToUpperInvariant()))).Substring(0,20);
        // Changing the file path, fingerprint, any target, station or employee yields a different
        // identity hash.
        string id=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            source.FilePath.ToUpperInvariant()+"|"+source.Fingerprint+"|"+
            JsonSerializer.Serialize(targets)+"|"+station+"|"+identity.Id)));
        // The initializer can set the private init members because it runs inside the record.
        return new(source,identity,catalog,installation,id){Station=station,UserSettings=settings,
            LastProductListKey=settings.Get(startKey),
            RestaurantMetadataJournal=journal,
            _commercial=new(()=>Task.Run(()=>OriginalCommercialConnection.Prepare(source,station,targets,credentials,installation.OrderOnline)))};
    }
    public string PhotoPath(string name)
    {
        // Blank names yield an empty path rather than the image root.
        if(string.IsNullOrWhiteSpace(name))return "";
        try
        {
            // Relative names resolve under ImageRoot, so "a.png" becomes ImageRoot\a.png; absolute
            // names are only normalized.
            return Path.GetFullPath(Path.IsPathFullyQualified(name)?name:Path.Combine(Installation.ImageRoot,name));
        }
        catch(Exception exception)when(exception is ArgumentException or NotSupportedException or IOException){return "";}
    }
}
}
