/*
 * Builds and runs a small progress window on its own STA thread with its own dispatcher loop. Open
 * reads the owner's handle and center on the calling thread, starts that thread, and waits up to
 * three seconds for Run to show the window. After that, Report and Dispose reach the window only
 * by posting work to the captured dispatcher. The volatile _closing flag is shared by both
 * threads. It lets Run skip showing the window, and it lets the window's Closing handler allow a
 * close.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Belbevo.Revit.UI;

/// <summary>Progress bar with phase text for long-running commands. Shown from a
/// dedicated STA thread (the Revit API thread cannot repaint while it works);
/// dispose it in a finally block.</summary>
internal sealed class ProgressWindow : IDisposable
{
    /// <summary>
    /// Run sets this after the window is shown. Open blocks on it, but only until the timeout.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);
    /// <summary>
    /// Assigned on the progress thread and read from the caller's thread by Report and Dispose. It
    /// is null until Run assigns it, and null again after Dispose.
    /// </summary>
    private Dispatcher _dispatcher;
    private Window _window;
    private TextBlock _step;
    private volatile bool _closing;

    private ProgressWindow() { }

    public static ProgressWindow Open(Window owner, string title)
    {
        var progress = new ProgressWindow();
        // The owner belongs to the calling thread, so its handle and bounds are read here rather
        // than on the new thread.
        var ownerHandle = new WindowInteropHelper(owner).Handle;
        var centerX = owner.Left + owner.ActualWidth / 2;
        var centerY = owner.Top + owner.ActualHeight / 2;
        if (owner.WindowState == WindowState.Maximized)
        {
            // Maximized windows report meaningless restored bounds.
            centerX = SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2;
            centerY = SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2;
        }
        var thread = new Thread(() => progress.Run(ownerHandle, title, centerX, centerY))
        {
            IsBackground = true,
            Name = "BELBEVO progreso"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // If the wait times out, the instance is still returned, and Report and Dispose do nothing
        // until _dispatcher is set.
        progress._ready.Wait(TimeSpan.FromSeconds(3));
        return progress;
    }

    private void Run(IntPtr ownerHandle, string title, double centerX, double centerY)
    {
        var accent = new SolidColorBrush(Color.FromRgb(39, 102, 120));
        var started = DateTime.Now;
        _step = new TextBlock
        {
            Text = "Preparando…",
            Margin = new Thickness(0, 6, 0, 10),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380
        };
        var elapsed = new TextBlock
        {
            Foreground = Brushes.Gray,
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.Bold,
            Foreground = accent,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380
        });
        panel.Children.Add(_step);
        panel.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Height = 6,
            Width = 380,
            Foreground = accent
        });
        panel.Children.Add(elapsed);
        panel.Children.Add(new TextBlock
        {
            Text = "Revit no responde mientras tanto: es normal. Espera a que termine.",
            Foreground = Brushes.Gray,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380
        });

        _window = new Window
        {
            Title = "BELBEVO",
            Content = panel,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            FontFamily = new FontFamily("Century Gothic, Segoe UI"),
            Background = Brushes.White,
            ShowActivated = false
        };
        new WindowInteropHelper(_window).Owner = ownerHandle; // alt-tab keeps it with Revit
        // Cancels every close request, such as the title-bar close button, while the dispatcher
        // runs. The exception is when Dispose has already set _closing.
        _window.Closing += (_, e) => e.Cancel = _dispatcher is { HasShutdownStarted: false } && !_closing;
        _window.Loaded += (_, _) =>
        {
            // Center on the measured owner bounds.
            _window.Left = centerX - _window.ActualWidth / 2;
            _window.Top = centerY - _window.ActualHeight / 2;
        };

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Truncates to whole seconds, so 2.7 seconds shows "Tiempo: 2 s". The text stays empty
        // until the first tick, one second after start.
        timer.Tick += (_, _) => elapsed.Text = $"Tiempo: {(int)(DateTime.Now - started).TotalSeconds} s";
        timer.Start();

        _dispatcher = Dispatcher.CurrentDispatcher;
        if (_closing) return; // disposed before the window was up: never show it
        _window.Show();
        _ready.Set();
        // Pumps messages until the action queued by Dispose calls InvokeShutdown.
        Dispatcher.Run();
    }

    public void Report(string text)
    {
        // Posts asynchronously. Text reported before the dispatcher exists, or after Dispose, is
        // dropped.
        _dispatcher?.BeginInvoke(new Action(() =>
        {
            if (_step != null)
            {
                _step.Text = text;
            }
        }));
    }

    public void Dispose()
    {
        // Set before Close is queued so the Closing handler lets the close through. Run also
        // checks it when it is disposed before showing.
        _closing = true;
        if (_dispatcher == null)
        {
            return;
        }
        _dispatcher.BeginInvoke(new Action(() =>
        {
            _window?.Close();
            Dispatcher.CurrentDispatcher.InvokeShutdown();
        }));
        // Later Report and Dispose calls become no-ops.
        _dispatcher = null;
    }
}
