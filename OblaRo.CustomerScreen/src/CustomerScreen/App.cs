namespace OblaRo.CustomerScreen;

using System.Windows;

/// <summary>
/// Reads the requested layout and MSI path from the command line and opens the main window.
/// </summary>
public partial class App:Application
{
	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		int layout = 1;
		// A flag in last position with no following value is ignored, and the last valid
		// occurrence wins.
		for(int i=0;i+1<e.Args.Length;i++)
			if(e.Args[i]=="--layout"&&int.TryParse(e.Args[i+1],out int value)) layout=value;
		string? discoveredPath=null;
		for(int i=0;i+1<e.Args.Length;i++)
			if(e.Args[i]=="--msi-path") discoveredPath=e.Args[i+1];
		// Any layout other than 2 or 3 becomes 1.
		MainWindow=new MainWindow(layout is 2 or 3 ? layout : 1,discoveredPath);
		MainWindow.Show();
	}
}
