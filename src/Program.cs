/*
 * Starts the Windows Forms app. It loads settings, routes unhandled exceptions to a crash log, and
 * requires the login step to succeed before running the main window.
 */
using GEO_DASH.UI;

namespace GEO_DASH;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        AppConfig.Load();
        // UI-thread exceptions arrive through ThreadException and all others through
        // UnhandledException; both end in Crash.
        Application.ThreadException  += (_, e) => Crash(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Crash(e.ExceptionObject as Exception);
        if (!AuthForm.Ensure()) return;         // вход обязателен; выход = закрыть программу
        Application.Run(new MainForm());
    }

    static void Crash(Exception? ex)
    {
        // The log gets a sortable timestamp and the full exception text. The whole body is wrapped
        // so that a failure while logging or showing the box cannot throw again.
        try { var log = Path.Combine(AppConfig.DataDir, "crash.log"); File.AppendAllText(log, $"[{DateTime.Now:s}] {ex}\n\n");
              MessageBox.Show("Ошибка: " + ex?.Message + "\n\nПодробности: " + log, AppConfig.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
    }
}
