using GalmeVio.Core;
using GalmeVio.WpfUI;

namespace GalmeVio;

internal static class Program
{
    private const string NomMutex = @"Global\GalmeVio_InstanceUnique";

    [STAThread]
    private static void Main()
    {
        // The Global\ prefix makes the mutex visible across user sessions. The using keeps
        // ownership until Main returns, so the claim lasts for the whole message loop.
        using var mutex = new Mutex(true, NomMutex, out bool premiereInstance);
        if (!premiereInstance)
        {
            // Une autre instance tourne déjà : ramène sa fenêtre au premier plan puis sort.
            RamenerInstanceExistanteAuPremierPlan();
            // The second instance exits without creating any window.
            return;
        }

        var app = new System.Windows.Application
        {
            Resources =
            {
                MergedDictionaries =
                {
                    new System.Windows.ResourceDictionary
                    {
                        Source = new Uri("pack://application:,,,/WpfUI/Theme.xaml")
                    }
                }
            }
        };

        app.Run(new MainWindow());
    }

    private static void RamenerInstanceExistanteAuPremierPlan()
    {
        // Any failure while enumerating processes is swallowed, and the second instance simply
        // exits.
        try
        {
            var actuelle  = System.Diagnostics.Process.GetCurrentProcess();
            var autres    = System.Diagnostics.Process.GetProcessesByName(actuelle.ProcessName);
            foreach (var p in autres)
            {
                if (p.Id == actuelle.Id)
                    continue;
                if (p.MainWindowHandle != IntPtr.Zero)
                {
                    // SW_RESTORE restores a minimized window; without it the focused window would
                    // stay minimized.
                    NativeMethods.ShowWindow(p.MainWindowHandle, NativeMethods.SW_RESTORE);
                    NativeMethods.SetForegroundWindow(p.MainWindowHandle);
                    return;
                }
            }
        }
        catch { }
    }
}
