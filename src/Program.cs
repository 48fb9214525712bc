/*
 * Starts the tray app once per Windows user: a second launch offers to reopen the running instance
 * through a named event and then exits. The first instance loads settings, offers recovery if they
 * cannot be decrypted, builds the main window, and starts a background thread that brings the
 * window forward whenever the event is signalled. WPF then runs until an explicit shutdown.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace WhishSync;

public static class Program
{
    /// <summary>
    /// Returns true only when the user picks Yes and Archive succeeds; the default button is No,
    /// and the history flag only changes the wording.
    /// </summary>
    internal static bool Recover(UnreadableStore error, bool history)
    {
        var subject = history ? "history" : "settings";
        var consequence = history
            ? "Rebuild history from retained server records? Local display times and pending alerts may be lost. Check recent payments in Whish. Old alerts will not replay."
            : "Start with fresh preferences and sign in again? Your history files will stay in place.";
        if (MessageBox.Show(
            $"Windows cannot read the saved {subject}. Check that you are in your usual Windows account first.\n\n{consequence}\n\nThe original encrypted file will be kept at\n{error.BackupPath}",
            "Whish Sync recovery", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return false;
        // If this throws, the exception reaches the caller; in Main it lands in the startup
        // catch-all.
        error.Archive();
        return true;
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // Repeated launches/startup tasks can otherwise create identical sync workers.
        using var onlyOne = new Mutex(true, @"Local\WhishSync-" + Environment.UserName, out var isFirst);
        // Both instances open the same per-user kernel event; auto-reset makes each Set wake the
        // waiting thread once.
        using var openEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\WhishSyncOpen-" + Environment.UserName);
        // A second instance only shows this dialog and returns, so it never loads settings or
        // starts syncing.
        if (!isFirst)
        {
            var dialog = new Window { Title = "Whish Sync is already running", Width = 380, Height = 170, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            var stack = new System.Windows.Controls.StackPanel { Margin = new Thickness(18) }; dialog.Content = stack;
            stack.Children.Add(new System.Windows.Controls.TextBlock { Text = "Whish Sync is already running. Open the existing window?", TextWrapping = TextWrapping.Wrap });
            var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 15, 0, 0) }; stack.Children.Add(buttons);
            var open = new System.Windows.Controls.Button { Content = "Open", Width = 100, Margin = new Thickness(0, 0, 10, 0) }; var close = new System.Windows.Controls.Button { Content = "Close", Width = 100 };
            buttons.Children.Add(open); buttons.Children.Add(close);
            open.Click += (_, _) => { openEvent.Set(); dialog.Close(); }; close.Click += (_, _) => dialog.Close();
            dialog.ShowDialog(); return;
        }
        // Closing windows does not end the process; it keeps running until Shutdown is called.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        MainWindow window;
        try
        {
            Settings initialSettings;
            try { initialSettings = Storage.Load<Settings>("settings.dat"); }
            catch (UnreadableStore exception) { if (!Recover(exception, false)) return; initialSettings = new(); }
            window = new MainWindow(initialSettings);
        }
        catch (Exception exception)
        {
            // Shows the exception type and its HResult as eight hex digits.
            MessageBox.Show($"Whish Sync could not start ({exception.GetType().Name}, {exception.HResult:X8}). Check access to {Storage.DirectoryPath} and extract the full ZIP from https://wish-sync.jalrito.com. Keep your local files.");
            return;
        }
        app.MainWindow = window;
        // A second launch can reopen the existing tray window; the wait handle never blocks WPF.
        new Thread(() =>
        {
            // WaitOne blocks this thread rather than the UI; BeginInvoke runs Open on the window's
            // dispatcher, and disposal of the event at Main's exit ends the loop quietly.
            try { while (openEvent.WaitOne()) window.Dispatcher.BeginInvoke(window.Open); }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
        // With "--tray" the window stays hidden unless it reports that it needs attention.
        if (Array.IndexOf(args, "--tray") < 0 || window.NeedsAttention) window.Show();
        // Blocks until shutdown, after which the using declarations release the mutex and the
        // event.
        app.Run();
    }
}
