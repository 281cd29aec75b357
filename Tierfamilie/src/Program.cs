using System.Windows.Forms;
using Tierfamilie.Core.Model;
using Tierfamilie.UI;
using Tierfamilie.Willkommen;

namespace Tierfamilie;

/// <summary>The start: one tray app per user session; a second start opens its settings.</summary>
internal static class Program
{
    /// <summary>Named per session, so each session has its own pets.</summary>
    private const string InstanceName = "Tierfamilie.Instanz";
    private const string SignalName = "Tierfamilie.ZweiterStart";

    /// <summary><c>--seitenbilder DIR</c> renders the welcome pages to PNG files in DIR.</summary>
    private const string PagePicturesSwitch = "--seitenbilder";

    [STAThread]
    private static int Main(string[] args)
    {
        ErrorLog.Version = TrayApp.Version;
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ErrorLog.Write(e.ExceptionObject as Exception);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ErrorLog.Write(e.Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => ErrorLog.Write(e.Exception);

        if (args.Length == 2 && args[0] == PagePicturesSwitch) return PagePictures.Run(args[1]);

        using var instance = new Mutex(true, InstanceName, out var first);
        if (!first)
        {
            // The running copy shows its settings; this one ends.
            try { using var signal = EventWaitHandle.OpenExisting(SignalName); signal.Set(); }
            catch (WaitHandleCannotBeOpenedException) { }
            return 0;
        }
        using var secondStart = new EventWaitHandle(false, EventResetMode.AutoReset, SignalName);

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // TrayApp captures the current context to post events from other threads to the window thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Autostart.Repair();

        var app = new TrayApp();
        var wait = ThreadPool.RegisterWaitForSingleObject(secondStart,
            (_, _) => app.ShowFromSecondStart(), null, Timeout.Infinite, executeOnlyOnce: false);
        Application.Run(app);
        wait.Unregister(null);
        return 0;
    }
}
