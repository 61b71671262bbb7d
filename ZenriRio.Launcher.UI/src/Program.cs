using ZenriRio.Launcher.Core;
using ZenriRio.Launcher.Core.Update;

namespace ZenriRio.Launcher.UI;

static class Program
{
    /// <summary>
    /// The launcher runs from the game folder, so the exe's own folder is the game root.
    /// </summary>
    [STAThread]
    static void Main()
    {
        // Application.ExecutablePath, not Environment.ProcessPath: under Mono the process is the
        // runtime itself.
        string exe = Application.ExecutablePath;
        string root = Path.GetDirectoryName(exe)!;
        Log.Open(LauncherPaths.LogFile(root));
        try
        {
            Log.Info($"ZenriRio {typeof(Program).Assembly.GetName().Version?.ToString(3)} in {root}");
            // Before MainForm's version check, so a finished swap's .old and a dead .new are gone.
            SelfUpdater.DeleteLeftovers(exe);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(root));
        }
        finally
        {
            Log.Close();
        }
    }
}
