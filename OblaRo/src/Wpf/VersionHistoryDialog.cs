using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Wpf;

/// <summary>
/// The sign-in screen's "Previous versions" list: the version of each program file installed
/// beside the till, newest first.
/// </summary>
internal sealed class VersionHistoryDialog : Window
{
    internal VersionHistoryDialog(Window owner)
    {
        Owner = owner;
        Title = "Previous versions";
        Width = 560;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var list = new StackPanel { Margin = new Thickness(16) };
        list.Children.Add(Ui.Text("Previous versions", 22, true));
        // Lists every .exe and every OblaRo.*.dll under the base folder, subfolders included;
        // other DLLs are left out. Sorting uses the UTC write time, newest first, while the shown
        // time is local. A file with no version shows "—". The scan runs in the constructor, so a
        // large folder delays opening.
        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.*", SearchOption.AllDirectories)
                     .Where(path => path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                                    Path.GetFileName(path).StartsWith("OblaRo.", StringComparison.OrdinalIgnoreCase) &&
                                    path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                     .Select(path => (Path: path, Info: FileVersionInfo.GetVersionInfo(path)))
                     .OrderByDescending(item => File.GetLastWriteTimeUtc(item.Path)))
            list.Children.Add(Ui.Text(Path.GetRelativePath(AppContext.BaseDirectory, file.Path) + "   " +
                                      (file.Info.FileVersion ?? "—") + "   " +
                                      File.GetLastWriteTime(file.Path).ToString("yyyy-MM-dd HH:mm"), 14));
        list.Children.Add(Ui.Button("Close", Close, "slate", null, 16));
        Content = new ScrollViewer { Content = list };
    }
}
