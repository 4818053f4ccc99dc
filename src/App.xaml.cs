/*
 * Exits immediately unless the process was started with the --WolfTeamLauncherUpdater argument, so
 * the window only opens when that flag is passed.
 */
using System.Linq;
using System.Windows;

namespace WoflTeamLauncherUpdater;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (!e.Args.Contains("--WolfTeamLauncherUpdater"))
        {
            Environment.Exit(0);
        }
    }
}
