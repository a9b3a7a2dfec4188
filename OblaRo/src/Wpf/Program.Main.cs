/*
 * Program entry point: configures diagnostics, registers code-page encodings, then dispatches on
 * the arguments, returning 2 for anything it does not recognise. A normal start takes station
 * ownership, and a second instance only asks the owner to activate and then exits with 0. In kiosk
 * mode, unless --wpf forces normal mode, ownership is released and the kiosk is started. Otherwise
 * the WPF App runs holding ownership, and it may hand over to the kiosk after shutdown. Startup
 * failures return 1.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        PaidSaleDiagnostics.ConfigureHost(false);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // This switch is matched case-sensitively; the other switches ignore case.
        if(args.Length==1 && args[0].Equals("--schema-update",StringComparison.Ordinal))
            return SchemaMaintenanceHost.Run();
        if(args.Length==1 && args[0].Equals("--verify-poslink",StringComparison.OrdinalIgnoreCase))
            return VerifyPosLink();
        bool forceWpf=args.Length==1 && args[0].Equals("--wpf",StringComparison.OrdinalIgnoreCase);
        // Any other single argument, or more than one argument, exits with code 2.
        if(args.Length!=0 && !forceWpf) return 2;
        try
        {
            using CommercialOwnership ownership=new();
            if(!ownership.IsPrimary)
            {
                // Another resident executable owns the station. Hand this request
                // over and leave.
                ownership.RequestActivation();
                return 0;
            }
            if((forceWpf?StationMode.Normal:StationModeRouter.Read())==StationMode.Kiosk)
            {
                // Ownership is released before the kiosk starts, not when the using block ends.
                ownership.Dispose();
                return StationModeRouter.StartKiosk();
            }
            App app=new(){ Ownership=ownership,ForceWpf=forceWpf};
            // Activation requests from later instances are routed to the app; the listener is
            // registered before Run.
            ownership.Listen(app.RequestActivation);
            app.InitializeComponent();
            int code=app.Run();
            if(!app.StartKioskAfterShutdown) return code;
            ownership.Dispose();
            return StationModeRouter.StartKiosk();
        }
        catch(Exception error)
        {
            WriteStartupFailure(error);
            return 1;
        }
    }

    private static void WriteStartupFailure(Exception error)
    {
        // The trace records only the exception type; the full exception text goes to startup.log.
        Trace.TraceError("OblaRo WPF startup failed: "+error.GetType().Name);
        try
        {
            string folder=PaidSaleDiagnostics.Folder;
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder,"startup.log"),
                DateTimeOffset.Now.ToString("O")+" "+error+Environment.NewLine);
        }
        catch
        {
            // Logging must not mask the original cause.
        }
    }

    /// <summary>
    /// Checks that each listed assembly exists in the base directory and loads it. The first
    /// missing or failing file returns 1.
    /// </summary>
    private static int VerifyPosLink()
    {
        try
        {
            string root=AppContext.BaseDirectory;
            string[] files={ "POSLinkCore.dll","POSLinkAdmin.dll","POSLinkSemiIntegration.dll",
                "POSLinkUart.dll","Renci.SshNet.dll","SshNet.Security.Cryptography.dll" };
            foreach(string file in files)
            {
                string path=Path.Combine(root,file);
                if(!File.Exists(path)) throw new FileNotFoundException(file);
                Assembly.LoadFrom(path);
            }
            return 0;
        }
        catch(Exception error)
        {
            Trace.TraceError("POSLink verification failed: "+error.GetType().Name);
            return 1;
        }
    }
}
