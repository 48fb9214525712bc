/*
 * Builds the cashier window in code, keeps its settings, and runs the realtime receiver on a
 * background task. The constructor loads settings, fills empty connection fields from a config
 * file beside the executable, builds the form, tray icon and menu, and starts receiving if a
 * refresh token is stored. Sign-in checks the form, stops any running connection, lets a
 * FirebaseClient sign in, then calls Start. Start opens the EventJournal, requeues pending popups,
 * and routes client events to the UI thread through Dispatcher.Invoke. Snapshots are merged into
 * the journal, and new events are shown one toast at a time from popupQueue.
 */
using System.IO;
using System.Net.Http;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using WinDrawing = System.Drawing;

using WinMedia = System.Windows.Media;
using WinForms = System.Windows.Forms;
namespace WhishSync;
public sealed class MainWindow : Window, IDisposable
{
    readonly Settings settings; readonly WinForms.NotifyIcon tray;
    readonly TextBlock status, uid; readonly ListBox history; readonly TextBox api, url, business, email, duration, updateUrl; readonly PasswordBox password;
    readonly CheckBox sound, catchUp, startup, holdPopup;
    /// <summary>
    /// popupQueue and toast are touched only on the dispatcher thread, because client events arrive
    /// through Dispatcher.Invoke; toast being non-null means a popup is open, so at most one is
    /// shown.
    /// </summary>
    readonly Queue<PaymentEvent> popupQueue = new(); ToastWindow? toast; FirebaseClient? client; EventJournal? journal;
    /// <summary>
    /// stopping blocks new popups and journal updates while Stop tears things down; exiting lets
    /// the Closing handler really close the window instead of hiding it.
    /// </summary>
    CancellationTokenSource? cancellation; Task? connectionTask; bool exiting, stopping;
    /// <summary>
    /// A single-slot semaphore, so button actions run one after another even when different buttons
    /// are clicked.
    /// </summary>
    readonly SemaphoreSlim actionGate = new(1, 1);
    public MainWindow(Settings? initialSettings = null)
    {
        settings = initialSettings ?? Storage.Load<Settings>("settings.dat");
        var config = Path.Combine(AppContext.BaseDirectory, "firebase-config.json");
        // Runs only while no API key is stored, and then overwrites the key, database URL and
        // business ID; the other settings keep their loaded values.
        if (settings.ApiKey.Length == 0 && File.Exists(config))
        {
            var shipped = JsonSerializer.Deserialize<Settings>(File.ReadAllText(config), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (shipped is not null) { settings.ApiKey = shipped.ApiKey; settings.DatabaseUrl = shipped.DatabaseUrl; settings.BusinessId = shipped.BusinessId; }
        }
        Title = "Whish Sync • Cashier"; Width = 690; Height = 790; MinWidth = 570; MinHeight = 550; Background = new WinMedia.SolidColorBrush(WinMedia.Color.FromRgb(245, 247, 250));
        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Background }; var panel = new StackPanel { Margin = new(24) }; Content = scroller; scroller.Content = panel;
        panel.Children.Add(new TextBlock { Text = "Whish Sync", FontSize = 28, FontWeight = FontWeights.Bold, Foreground = new WinMedia.SolidColorBrush(WinMedia.Color.FromRgb(14, 116, 144)) });
        panel.Children.Add(new TextBlock { Text = "Forwarded alerts • Verify payment in Whish before completing sales", Margin = new(0, 6, 0, 15), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(status = new TextBlock { Text = "Not connected", Foreground = WinMedia.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(uid = new TextBlock { TextWrapping = TextWrapping.Wrap });
        api = Field(panel, "Firebase Web API key", settings.ApiKey);
        url = Field(panel, "Realtime Database HTTPS URL", settings.DatabaseUrl);
        business = Field(panel, "Business ID", settings.BusinessId);
        email = Field(panel, "This cashier's dedicated account email", settings.Email);
        var passwordLabel = new TextBlock { Text = "Password (never saved)", Margin = new(0, 10, 0, 3) };
        panel.Children.Add(passwordLabel); panel.Children.Add(password = new PasswordBox());
        var buttons = new WrapPanel { Margin = new(0, 12, 0, 12) }; panel.Children.Add(buttons);
        // Reconnect awaits Stop first because Stop clears connectionTask; Start returns early
        // while a task is still running.
        AddButton(buttons, "Sign in", async () => await SignIn()); AddButton(buttons, "Reconnect", async () => { await Stop(); Start(); });
        // Clearing the refresh token and UID means a later Start only shows "Sign in to connect".
        AddButton(buttons, "Sign out", async () => { await Stop(); settings.RefreshToken = ""; settings.Uid = ""; Save(); uid.Text = "Signed out"; SetStatus("Signed out"); history.ItemsSource = null; });
        AddButton(buttons, "Copy device UID", () => { if (settings.Uid.Length > 0) Clipboard.SetText(settings.Uid); return Task.CompletedTask; });
        sound = new CheckBox { Content = "Play sound", IsChecked = settings.Sound };
        catchUp = new CheckBox { Content = "Alert on existing retained history at first sign-in", IsChecked = settings.CatchUp };
        holdPopup = new CheckBox { Content = "Keep popup until × is pressed (show waiting payments one by one)", IsChecked = settings.HoldPopupUntilClosed };
        panel.Children.Add(sound); panel.Children.Add(catchUp); panel.Children.Add(holdPopup);
        duration = Field(panel, "Popup duration (3–30 seconds)", settings.PopupSeconds.ToString());
        using var runKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // The checkbox reflects whether the Run registry value exists now, not a saved setting.
        startup = new CheckBox { Content = "Start with Windows (system tray)", IsChecked = runKey?.GetValue("WhishSync") is not null };
        panel.Children.Add(startup);
        AddButton(panel, "Save preferences", () => { SavePreferences(); return Task.CompletedTask; });
        AddButton(panel, "Minimize to tray", () => { Hide(); return Task.CompletedTask; });
        updateUrl = Field(panel, "Update manifest HTTPS URL (provided by owner)", settings.UpdateManifestUrl);
        AddButton(panel, "Update", async () => { settings.UpdateManifestUrl = updateUrl.Text.Trim(); Save(); await AppUpdater.Check(this, settings.UpdateManifestUrl, Exit); });
        panel.Children.Add(new TextBlock { Text = "Notification history", FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new(0, 15, 0, 8) });
        history = new ListBox { Height = 260, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
        ScrollViewer.SetHorizontalScrollBarVisibility(history, ScrollBarVisibility.Disabled);
        var modernTemplate = new FrameworkElementFactory(typeof(TextBlock));
        modernTemplate.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Display"));
        modernTemplate.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        modernTemplate.SetValue(FrameworkElement.MarginProperty, new Thickness(5));
        history.ItemTemplate = new DataTemplate
        {
            VisualTree = modernTemplate
        };
        panel.Children.Add(history);
        tray = new WinForms.NotifyIcon { Text = "Whish Sync", Icon = WinDrawing.SystemIcons.Information, Visible = true };
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Open history", null, (_, _) => Dispatcher.Invoke(Open)); menu.Items.Add("Exit", null, async (_, _) => await Exit());
        tray.ContextMenuStrip = menu; tray.DoubleClick += (_, _) => Dispatcher.Invoke(Open);
        // A minimized window is hidden to the tray and reset to Normal, so the next Open shows it
        // restored.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) { Hide(); WindowState = WindowState.Normal; } };
        // Close only hides the window unless Exit has set exiting.
        Closing += (_, e) => { if (!exiting) { e.Cancel = true; Hide(); } };
        if (settings.RefreshToken.Length > 0)
        {
            // A failure here, such as the journal constructor throwing something other than
            // UnreadableStore, is shown as status so the window still opens.
            try { Start(); }
            catch (Exception ex) { SetStatus($"Receiver failed to start ({ex.GetType().Name}, {ex.HResult:X8}). Check local storage, then Reconnect or Update."); }
        }
    }
    /// <summary>
    /// True when no connection task exists, that is before the first Start or after Stop.
    /// </summary>
    public bool NeedsAttention => connectionTask is null;
    public void Open()
    {
        Show(); WindowState = WindowState.Normal; Activate();
    }
    void SetStatus(string text)
    {
        // Only text starting with "Connected" turns green; "Disconnected" does not start with it
        // and stays red.
        status.Text = text; status.Foreground = text.StartsWith("Connected", StringComparison.OrdinalIgnoreCase) ? WinMedia.Brushes.ForestGreen : WinMedia.Brushes.Firebrick;
    }

    static TextBox Field(Panel panel, string label, string value)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new(0, 9, 0, 3) });
        var input = new TextBox { Text = value, Padding = new(6) }; panel.Children.Add(input); return input;
    }
    void AddButton(Panel panel, string label, Func<Task> action)
    {
        var button = new Button { Content = label, Padding = new(12, 6, 12, 6), Margin = new(0, 0, 8, 5) };
        // The clicked button stays disabled while it waits for the gate and runs;
        // AuthorizationException messages are shown as they are, while other failures get a
        // generic message.
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            await actionGate.WaitAsync();
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex is AuthorizationException
                    ? ex.Message
                    : "Operation failed. Check configuration, connection, and local storage.");
            }
            finally
            {
                actionGate.Release();
                button.IsEnabled = true;
            }
        };
        panel.Children.Add(button);
    }
    void Save() => Storage.Save("settings.dat", settings);
    async Task SignIn()
    {
        if (!Uri.TryCreate(url.Text.Trim().TrimEnd('/'), UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps || parsed.AbsolutePath != "/" || parsed.Query.Length > 0 || parsed.UserInfo.Length > 0
            || !parsed.Host.EndsWith(".firebaseio.com", StringComparison.OrdinalIgnoreCase)
            && !parsed.Host.EndsWith(".firebasedatabase.app", StringComparison.OrdinalIgnoreCase)
            || !System.Text.RegularExpressions.Regex.IsMatch(business.Text, "^[a-zA-Z0-9_-]{1,80}$")
            || api.Text.Trim().Length == 0)
            throw new AuthorizationException("Enter a Firebase HTTPS database URL, API key, and business ID.");
        // The running client is stopped before its settings are replaced.
        await Stop();
        settings.ApiKey = api.Text.Trim();
        settings.DatabaseUrl = parsed.GetLeftPart(UriPartial.Authority);
        // Old credentials are cleared and saved before sign-in, so a failed attempt leaves no
        // earlier token stored.
        settings.BusinessId = business.Text; settings.RefreshToken = ""; settings.Uid = "";
        Save();
        using (var auth = new FirebaseClient(settings))
        {
            // The password box is cleared whether sign-in succeeds or throws.
            try { await auth.SignIn(email.Text.Trim(), password.Password, CancellationToken.None); }
            finally { password.Clear(); }
        }
        // Saves again after sign-in; if RefreshToken is still empty, Start only shows "Sign in to
        // connect".
        Save(); Start();
    }
    void SavePreferences()
    {
        // Input like "2" or "abc" throws before any setting is changed, so nothing is saved.
        if (!int.TryParse(duration.Text, out var seconds) || seconds is < 3 or > 30)
            throw new AuthorizationException("Popup duration must be 3–30 seconds.");
        settings.Sound = sound.IsChecked == true; settings.CatchUp = catchUp.IsChecked == true; settings.HoldPopupUntilClosed = holdPopup.IsChecked == true; settings.PopupSeconds = seconds;
        settings.UpdateManifestUrl = updateUrl.Text.Trim();
        Save();
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // The executable path is quoted so paths with spaces still work, and --tray is passed at
        // logon.
        if (startup.IsChecked == true) key.SetValue("WhishSync", $"\"{Environment.ProcessPath}\" --tray");
        else key.DeleteValue("WhishSync", false);
    }
    void Start()
    {
        if (settings.RefreshToken.Length == 0) { SetStatus("Sign in to connect"); return; }
        // A running task makes this a no-op; a completed task, for example one that failed, allows
        // a new start.
        if (connectionTask is { IsCompleted: false }) return;
        stopping = false;
        try { journal = new EventJournal(settings); }
        catch (UnreadableStore ex)
        {
            // If Program.Recover declines, nothing connects. After recovery the new journal is
            // marked Rebuilding and written at once.
            if (!Program.Recover(ex, true)) { SetStatus("History unchanged. Click Reconnect to retry recovery."); return; }
            journal = new EventJournal(settings); journal.Data.Rebuilding = true; Storage.Save(Storage.JournalName(settings), journal.Data);
        }
        UpdateHistory(); uid.Text = "Device UID: " + settings.Uid;
        // Events the journal still reports as pending are queued again before the connection
        // opens.
        foreach (var pending in journal.Pending()) popupQueue.Enqueue(pending);
        NextPopup();
        cancellation = new CancellationTokenSource();
        client = new FirebaseClient(settings);
        // Invoke blocks the background loop until the UI thread has handled the event.
        client.CredentialsChanged += () => Dispatcher.Invoke(Save);
        client.Status += text => Dispatcher.Invoke(() => { SetStatus(text); tray.Text = "Whish Sync • " + (text.StartsWith("Connected") ? "connected" : "check status"); });
        // The retention days from each snapshot are stored, and Merge returns the events to pop
        // up, depending on whether this is the initial snapshot and the catch-up setting. A
        // snapshot arriving while Stop runs is dropped; the next Start merges the stream again.
        client.Snapshot += (tree, initial, days) => Dispatcher.Invoke(() =>
        {
            if (stopping) return;
            settings.RetentionDays = days;
            Save();
            var newest = journal!.Merge(tree, initial, settings.CatchUp, days);
            UpdateHistory();
            foreach (var item in newest) popupQueue.Enqueue(item);
            NextPopup();
        });
        var token = cancellation.Token;
        // Runs the client loop off the UI thread. Cancellation from Stop is ignored, and any other
        // failure only sets a status. Either way the task completes, so Start can run again.
        connectionTask = Task.Run(async () =>
        {
            try { await client!.Run(token); }
            catch (OperationCanceledException) { }
            catch (Exception)
            { Dispatcher.Invoke(() => SetStatus("Receiver stopped. Check local storage and reconnect.")); }
        });
    }
    void UpdateHistory()
    {
        // Shows at most the 500 newest events, ordered by CapturedAt.
        history.ItemsSource = journal?.Data.Events.Values.OrderByDescending(x => x.CapturedAt).Take(500).ToArray();
    }
    void NextPopup()
    {
        if (stopping || toast is not null || popupQueue.Count == 0) return;
        var item = popupQueue.Dequeue();
        // When holding is on, a duration of 0 is passed instead of PopupSeconds.
        toast = new ToastWindow(item, settings.HoldPopupUntilClosed ? 0 : settings.PopupSeconds);
        toast.ContentRendered += (sender, _) =>
        {
            // The sender check skips rendering events from a toast that has already been replaced.
            if (stopping || sender != toast) return;
            journal?.RecordShown(item);
            UpdateHistory();
        };
        toast.Closed += (_, _) =>
        {
            toast = null;
            // Toasts closed by Stop are not recorded as dismissed.
            if (!stopping) journal?.Dismiss(item);
            // BeginInvoke runs the next popup after this Closed handler has returned.
            Dispatcher.BeginInvoke(NextPopup);
        };
        toast.Show();
        if (settings.Sound) System.Media.SystemSounds.Asterisk.Play();
    }
    async Task Stop()
    {
        stopping = true;
        // stopping is already set, so the Closed handler of the toast closed here neither
        // dismisses its event nor shows another.
        cancellation?.Cancel(); popupQueue.Clear(); toast?.Close();
        // Waits for the loop to end before the client is disposed.
        if (connectionTask is not null) await connectionTask;
        client?.Dispose(); client = null;
        cancellation?.Dispose(); cancellation = null;
        connectionTask = null;
        SetStatus("Disconnected");
    }
    public void Dispose() => tray.Dispose();
    async Task Exit()
    {
        // exiting is set before Close so the Closing handler does not cancel it; the tray icon is
        // disposed first.
        await Stop(); exiting = true; Dispose(); Close(); Application.Current.Shutdown();
    }
}
