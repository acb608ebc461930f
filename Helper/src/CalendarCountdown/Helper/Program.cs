/*
 * Entry point: a named mutex allows one helper per user session. Main then loads the connection
 * key, startup settings and backup preferences and runs the window under an application context.
 * With --startup the window stays in the tray and errors stay silent. The context keeps the
 * message loop alive while the form is hidden, starts the relay on the first idle tick and ends
 * the loop when the form closes.
 */
using CalendarRelay;
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace CalendarCountdown.Helper;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The flag is matched case-insensitively, so --STARTUP also counts.
        var quietStart = args.Contains("--startup", StringComparer.OrdinalIgnoreCase);
        ApplicationConfiguration.Initialize();
        // primary is true only for the process that created the mutex. Holding it for the using
        // scope turns later launches away until this one exits.
        using var singleInstance = new Mutex(true, @"Local\CalendarCountdown.RequestHelper", out var primary);
        if (!primary)
        {
            // Keep the login launch quiet on a normal Windows sign-in.
            if (!quietStart)
            {
                MessageBox.Show("The helper is already running. Open it from the system tray.",
                    "Calendar Countdown Helper");
            }
            return;
        }

        try
        {
            // Any failure here, including a key file that will not decrypt, falls to the catch
            // below.
            var key = ConnectionIdentity.Load();
            var startup = new StartupSettings(
                new RegistryStartupStore(), Application.ExecutablePath);
            var backups = BackupPreferences.Load();
            using var window = new HelperWindow(key, startup, backups: backups);
            using var context = new HelperApplicationContext(window, quietStart);
            Application.Run(context);
        }
        catch
        {
            // A quiet startup stays silent; direct launches still explain failures.
            if (!quietStart)
            {
                MessageBox.Show("The helper could not start or read its connection key. " +
                    "Close other copies and try again.", "Calendar Countdown Helper");
            }
        }
    }
}

internal sealed class HelperApplicationContext : ApplicationContext
{
    private readonly HelperWindow window;
    private readonly EventHandler start;

    public HelperApplicationContext(HelperWindow window, bool startInTray)
    {
        this.window = window;
        // Force native handle creation before the message loop.
        _ = window.Handle;
        window.FormClosed += Closed;
        start = Start;
        // Deferring the start to the first idle tick runs it inside the live message loop. The
        // handler unsubscribes itself, so it runs once.
        Application.Idle += start;
        if (!startInTray) window.OpenWindow();
    }

    private async void Start(object? sender, EventArgs args)
    {
        Application.Idle -= start;
        await window.StartRelayAsync();
    }

    /// <summary>
    /// Ending the thread's loop makes Application.Run return in Main.
    /// </summary>
    private void Closed(object? sender, FormClosedEventArgs args) => ExitThread();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Application.Idle -= start;
            window.FormClosed -= Closed;
        }
        base.Dispose(disposing);
    }
}
