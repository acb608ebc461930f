/*
 * Builds the helper's window and tray icon and owns the relay server, which uses the connection
 * key, the calendar fetcher and the backup object. The constructor lays out controls and wires
 * events, but the relay only listens once StartRelayAsync runs. Until that succeeds the copy-key
 * button stays disabled, and RelayReady reports that state. Closing the window only hides it to
 * the tray; Quit sets the exiting flag that lets the form really close, after the server is
 * disposed. The backup section polls the shared ConfigurationBackup every second, and restore
 * builds a new widget package from a chosen snapshot.
 */
using CalendarRelay;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalendarCountdown.Helper;

internal sealed class HelperWindow : Form
{
    /// <summary>
    /// Polls the backup object once a second to refresh the path and status labels.
    /// </summary>
    private readonly Timer backupTimer = new() { Interval = 1000 };
    private readonly CalendarFetcher fetcher = new();
    private readonly RelayServer server;
    private readonly NotifyIcon tray;
    private readonly Label status;
    private readonly Button copy;
    private readonly CheckBox startupToggle;
    private readonly Label startupStatus;
    private readonly StartupSettings startup;
    private readonly int port;
    /// <summary>
    /// Set while code changes the checkbox, so its CheckedChanged handler does not write the value
    /// back to the store.
    /// </summary>
    private bool updatingStartup;
    /// <summary>
    /// Once true, the form is allowed to close, and late relay results no longer touch the UI.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Set before the first start attempt and never cleared, so the server is started at most once,
    /// even if that attempt fails.
    /// </summary>
    private bool relayStarted;

    private void AddBackupControls(ConfigurationBackup backup, string key)
    {
        var heading = new Label
        {
            Text = "Configuration backups",
            AutoSize = true,
            Location = new Point(22, 302),
            Font = new Font(Font, FontStyle.Bold)
        };
        var description = new Label
        {
            Text = "Choose a private JSON file, then enable automatic backups in iCUE.\nThe backup contains your private subscription links.",
            Bounds = new Rectangle(22, 334, 550, 50)
        };
        var pathLabel = new Label { Bounds = new Rectangle(22, 390, 550, 43), AutoEllipsis = true };
        var chooseBackup = new Button { Text = "Choose backup file…", Bounds = new Rectangle(22, 442, 210, 38) };
        var restoreSnapshot = new Button { Text = "Restore backup…", Bounds = new Rectangle(248, 442, 190, 38) };
        var backupStatus = new Label { Bounds = new Rectangle(22, 491, 550, 52) };
        // Shared by the timer, the file picker and the initial call. A null destination shows a
        // placeholder.
        void Refresh()
        {
            pathLabel.Text = backup.Destination ?? "No backup file selected.";
            backupStatus.Text = backup.Status;
        }
        chooseBackup.Click += (_, _) =>
        {
            using var picker = new SaveFileDialog
            {
                Title = "Choose configuration backup file", Filter = "Calendar settings (*.json)|*.json",
                DefaultExt = "json", AddExtension = true, FileName = "Calendar Countdown settings.json", OverwritePrompt = true
            };
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // The path is applied to the backup object before it is remembered. If the object
                // rejects a path by throwing, that path is never saved to the registry.
                backup.SelectDestination(picker.FileName);
                BackupPreferences.Save(picker.FileName);
                Refresh();
            }
            catch
            {
                MessageBox.Show(this, "Could not use this file. Choose a new .json file or an existing Calendar Countdown backup, and check folder access.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        // Restore needs the connection key to build the restored package.
        restoreSnapshot.Click += (_, _) => RestoreBackup(key);
        backupTimer.Tick += (_, _) => Refresh();
        // Polling starts as soon as the window is built, even while the window stays hidden in the
        // tray.
        backupTimer.Start();
        Refresh();
        Controls.AddRange([heading, description, pathLabel, chooseBackup, restoreSnapshot, backupStatus]);
    }

    private void RestoreBackup(string key)
    {
        using var open = new OpenFileDialog
        {
            Title = "Open Calendar Countdown backup",
            Filter = "Calendar settings (*.json;*.previous)|*.json;*.previous",
            CheckFileExists = true
        };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // An unreadable backup fails here, before any dialog is shown; every failure in this
            // block ends in the single warning box below.
            var backup = BackupFormat.Read(open.FileName);
            using var picker = new Form
            {
                Text = "Choose saved widget", ClientSize = new Size(560, 215), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Font
            };
            var instruction = new Label { Text = "Select the saved widget to restore:", Bounds = new Rectangle(18, 18, 520, 28) };
            var choices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(18, 53, 520, 32) };
            // Entries are added in the same order as backup.Snapshots, so the selected index maps
            // straight back to its snapshot.
            foreach (var snapshot in backup.Snapshots)
                choices.Items.Add($"{snapshot.SavedAt.ToLocalTime():g} — {snapshot.InstanceId}");
            // With no snapshots, selecting index 0 throws, and the catch shows the warning.
            choices.SelectedIndex = 0;
            var note = new Label
            {
                Text = "Save the widget, import it into iCUE, and add a fresh tile.\nYour existing tile stays unchanged. Backups start off on the restored tile.",
                Bounds = new Rectangle(18, 95, 520, 55)
            };
            var save = new Button { Text = "Save restored widget…", DialogResult = DialogResult.OK, Bounds = new Rectangle(18, 163, 230, 35) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(420, 163, 118, 35) };
            picker.Controls.AddRange([instruction, choices, note, save, cancel]);
            picker.AcceptButton = save; picker.CancelButton = cancel;
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            using var output = new SaveFileDialog
            {
                Title = "Save restored widget",
                Filter = "iCUE widget (*.icuewidget)|*.icuewidget",
                DefaultExt = "icuewidget",
                AddExtension = true,
                FileName = "Calendar Countdown restored.icuewidget",
                OverwritePrompt = true
            };
            if (output.ShowDialog(this) != DialogResult.OK) return;
            // The extension is rechecked after the dialog, and any other ending aborts through the
            // catch below.
            if (!output.FileName.EndsWith(".icuewidget", StringComparison.OrdinalIgnoreCase)) throw new BackupException("restore-file-type");
            // The widget template is embedded in this assembly; a missing resource aborts the
            // restore.
            using var template = typeof(HelperWindow).Assembly.GetManifestResourceStream("CalendarCountdown.WidgetTemplate") ?? throw new BackupException("restore-template-missing");
            var restored = RestorePackage.Create(template, backup.Snapshots[choices.SelectedIndex], key);
            ConfigurationBackup.AtomicWrite(output.FileName, restored);
            MessageBox.Show(this, "Restored widget saved. Import it into iCUE and add a fresh Calendar Countdown tile. The file contains your private subscription links; keep it private.", Text);
        }
        catch
        {
            MessageBox.Show(this, "Could not restore this backup. Use a valid Calendar Countdown settings file and a writable destination. The previous good backup ends in .previous.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// True only after the relay has started, because that is the only place the copy button is
    /// enabled.
    /// </summary>
    internal bool RelayReady => copy.Enabled;
    internal CheckBox StartupToggle => startupToggle;

    /// <summary>
    /// Program supplies a loaded backup object; when none is passed, a fresh instance is created
    /// below.
    /// </summary>
    public HelperWindow(
        string key, StartupSettings startup, int port = RelayServer.Port, ConfigurationBackup? backups = null)
    {
        this.startup = startup;
        this.port = port;
        Text = "Calendar Countdown Helper";
        ClientSize = new Size(600, 555);
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10);
        var message = new Label
        {
            Text = "Calendar requests and optional configuration backups\n\n" +
                "Keep your calendar settings in iCUE. Use this helper for blocked requests " +
                "or to save and restore your settings.",
            AutoSize = false,
            Bounds = new Rectangle(22, 20, 550, 90)
        };
        status = new Label { Text = "Starting…", Bounds = new Rectangle(22, 113, 465, 28) };
        copy = new Button
        {
            Text = "Copy connection key", Bounds = new Rectangle(22, 152, 198, 38), Enabled = false
        };
        // Clipboard access can fail while another process holds it, so the error becomes a retry
        // hint.
        copy.Click += (_, _) =>
        {
            try { Clipboard.SetText(key); status.Text = "Key copied. Paste it into iCUE’s Helper connection key."; }
            catch { status.Text = "Clipboard busy. Please try copying again."; }
        };
        var hide = new Button
        {
            Text = "Hide to tray", Bounds = new Rectangle(232, 152, 125, 38)
        };
        hide.Click += (_, _) => HideWindow();
        var exit = new Button
        {
            Text = "Exit", Bounds = new Rectangle(369, 152, 118, 38)
        };
        exit.Click += (_, _) => Quit();
        startupToggle = new CheckBox
        {
            Text = "Start with Windows (minimized to tray)", AutoSize = true, Location = new Point(22, 209)
        };
        startupStatus = new Label
        {
            Bounds = new Rectangle(22, 240, 465, 48)
        };
        Controls.AddRange([message, status, copy, hide, exit, startupToggle, startupStatus]);
        // The same backup instance is shared by the backup controls and the relay server.
        backups ??= new ConfigurationBackup();
        AddBackupControls(backups, key);
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => OpenWindow());
        menu.Items.Add("Exit", null, (_, _) => Quit());
        tray = new NotifyIcon
        {
            Text = "Calendar Countdown Helper",
            Icon = SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        tray.DoubleClick += (_, _) => OpenWindow();
        // The server is only constructed here; it starts listening later in StartRelayAsync.
        server = new RelayServer(key, fetcher.FetchAsync, port, backups);
        try
        {
            // The checkbox is set before its CheckedChanged handler is attached, so this
            // assignment does not write back to the store.
            startupToggle.Checked = startup.Initialize();
            UpdateStartupStatus();
        }
        catch { StartupFailed(); }
        startupToggle.CheckedChanged += (_, _) =>
        {
            // Ignores changes made by StartupFailed while it resynchronises the box.
            if (updatingStartup) return;
            try
            {
                startup.SetEnabled(startupToggle.Checked);
                UpdateStartupStatus();
            }
            catch { StartupFailed(); }
        };
        FormClosing += (_, e) =>
        {
            // Quit sets exiting before calling Close, so its own close goes through. Other close
            // reasons, such as a Windows shutdown, are not cancelled either.
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideWindow();
            }
        };
    }

    private void UpdateStartupStatus()
    {
        startupStatus.Text = startupToggle.Checked
            ? "Starts quietly when you sign in. Keep this app in its current folder."
            : "Automatic startup is off. Open the helper when you need it.";
    }

    private void StartupFailed()
    {
        // Resyncs the box with the store without triggering another write; if the store cannot be
        // read, startup is shown as off.
        updatingStartup = true;
        try { startupToggle.Checked = startup.IsEnabled; }
        catch { startupToggle.Checked = false; }
        finally { updatingStartup = false; }
        startupStatus.Text = "Could not change Windows startup. Check folder access or Windows policy, then try again.";
    }

    internal void OpenWindow()
    {
        // Taskbar presence follows visibility: it is shown here and removed again in HideWindow.
        ShowInTaskbar = true;
        WindowState = FormWindowState.Normal;
        Show();
        Activate();
    }

    private void HideWindow()
    {
        Hide();
        ShowInTaskbar = false;
    }

    internal async Task StartRelayAsync()
    {
        // The flag is set before awaiting, so a second call during startup returns at once.
        if (relayStarted || exiting) return;
        relayStarted = true;
        try
        {
            await server.StartAsync();
            // Quit can run while StartAsync is pending; this check keeps the result from touching
            // a closing window.
            if (!exiting)
            {
                status.Text = "Running — ready for iCUE requests.";
                copy.Enabled = true;
            }
        }
        catch
        {
            if (!exiting)
            {
                status.Text = $"Cannot listen on port {port}. Close another helper and retry.";
                tray.ShowBalloonTip(5000, Text, status.Text, ToolTipIcon.Warning);
            }
        }
    }

    /// <summary>
    /// Called from click handlers and menu items; the exiting flag turns repeat calls into no-ops.
    /// </summary>
    private async void Quit()
    {
        if (exiting) return;
        exiting = true;
        // Disabling the form and hiding the tray icon first stops further actions while the server
        // shuts down.
        Enabled = false;
        tray.Visible = false;
        // Errors while stopping the server are ignored so the form still closes.
        try { await server.DisposeAsync(); }
        catch { }
        finally
        {
            // With exiting set, Close passes the FormClosing check, and FormClosed then ends the
            // application context.
            fetcher.Dispose(); tray.Dispose(); Close();
        }
    }

    internal void ExitHelper() => Quit();

    /// <summary>
    /// Releases the timer, tray icon and fetcher this form created; the relay server is disposed
    /// only in Quit.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            backupTimer.Dispose();
            tray.Dispose();
            fetcher.Dispose();
        }
        base.Dispose(disposing);
    }
}
