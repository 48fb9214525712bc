/*
 * Builds a small borderless, topmost alert card for one payment and places it at the bottom-right
 * of the primary work area. Once the native window exists, it adds extended styles and a message
 * hook so clicks do not activate it, and a timer closes it after a clamped number of seconds. A
 * close button ends it early, and closing the window always stops the timer.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace WhishSync;

/// <summary>Small floating alert that stays inside the primary work area.</summary>
public sealed class ToastWindow : Window
{
    private readonly DispatcherTimer timer;
    // Alerts remain visible but never take focus from the window being typed into.
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(IntPtr h, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong(IntPtr h, int index, int value);
    public ToastWindow(PaymentEvent item, int seconds)
    {
        Width = 360; SizeToContent = SizeToContent.Height; MaxHeight = 300;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        // ShowActivated false only covers the first show; the native styles added below keep later
        // clicks from taking focus as well.
        ShowInTaskbar = false; ShowActivated = false; Topmost = true; Focusable = false;
        // WPF requires WindowStyle.None before AllowsTransparency can be true, so the order of
        // these setters matters.
        Background = Brushes.Transparent; AllowsTransparency = true;
        var panel = new StackPanel { Margin = new Thickness(18) };
        var head = new DockPanel();
        var close = new Button { Content = "×", FontSize = 20, Padding = new Thickness(6, 0, 6, 0), Focusable = false, ToolTip = "Close this alert" };
        DockPanel.SetDock(close, Dock.Right); head.Children.Add(close);
        close.Click += (_, e) => { e.Handled = true; Close(); };
        head.Children.Add(new TextBlock { Text = "FORWARDED PAYMENT ALERT", Foreground = new SolidColorBrush(Color.FromRgb(0x0E, 0x74, 0x90)), FontWeight = FontWeights.Bold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center }); panel.Children.Add(head);
        panel.Children.Add(new TextBlock { Text = item.AppName, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2) });
        // The amount row is left out when the parser found no single amount.
        if (item.Amount.Length > 0) panel.Children.Add(new TextBlock { Text = item.Amount, FontSize = 22, FontWeight = FontWeights.Bold });
        // Capping the message at 130 with an ellipsis keeps long texts inside the window's 300
        // MaxHeight.
        var message = new TextBlock { Text = item.Title + "\n" + item.Text, TextWrapping = TextWrapping.Wrap, MaxHeight = 130, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 5, 0, 5) };
        panel.Children.Add(message);
        panel.Children.Add(new TextBlock { Text = item.Time + " • Verify in Whish", FontSize = 11, Foreground = Brushes.DimGray });
        Content = new Border { Background = Brushes.White, CornerRadius = new System.Windows.CornerRadius(10), BorderBrush = new SolidColorBrush(Color.FromRgb(0x0E, 0x74, 0x90)), BorderThickness = new Thickness(1), Child = panel };
        // SourceInitialized fires once the window handle exists and before it is first shown, so
        // the styles apply before the alert appears.
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            // OR-ing with the current value keeps the extended style bits WPF already set.
            SetWindowLong(h, -20, GetWindowLong(h, -20) | 0x08000000 | 0x00000080); // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
            HwndSource.FromHwnd(h).AddHook((IntPtr _, int msg, IntPtr _, IntPtr _, ref bool handled) =>
            {
                if (msg != 0x0021) return IntPtr.Zero; handled = true; return new IntPtr(3); // WM_MOUSEACTIVATE/MA_NOACTIVATE
            });
        };
        // Positioning waits for Loaded because the height comes from content; with a work area
        // right edge of 1920 and width 360, Left is 1542.
        Loaded += (_, _) => { var area = SystemParameters.WorkArea; Left = area.Right - ActualWidth - 18; Top = area.Bottom - ActualHeight - 18; };
        // The interval is clamped to 3 to 30 seconds, so 1 becomes 3 and 60 becomes 30.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Clamp(seconds, 3, 30)) }; timer.Tick += (_, _) => Close(); Closed += (_, _) => timer.Stop();
        // Zero or a negative value never starts the timer, so the alert stays until closed.
        Loaded += (_, _) => { if (seconds > 0) timer.Start(); };
    }
}
