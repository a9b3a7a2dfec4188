using System.Windows;

namespace OblaRo.KitchenDisplay;

public static class Program
{
    [STAThread]
    public static int Main()
    {
        var profile = KitchenDisplayProfile.Load();
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        // MainWindow starts the order listener and the discovery responder once it is loaded.
        return app.Run(new MainWindow(profile));
    }
}
