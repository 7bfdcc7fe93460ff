/*
 * Configures the mascot window's transparency, taskbar, topmost and click-through state from
 * launch options and settings, and hands native window handling to AlphaWindowHost once the handle
 * exists. On load it draws the default expression, preloads assets on a background task, and
 * restores the saved position clamped to the monitors; a DPI change reloads the assets at the new
 * scale. A left-button drag moves the window, each left-button release saves the position in
 * physical pixels, and a display settings change clamps the position again.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DesktopMascot.App.Infrastructure;
using DesktopMascot.App.Rendering;
using DesktopMascot.App.Services;
using DesktopMascot.App.ViewModels;
using DesktopMascot.Core.Settings;

namespace DesktopMascot.App.Views;

/// <summary>
/// デスクトップマスコット本体ウィンドウ。
/// 透過・最前面・タスクバー表示は起動オプションと設定に従う。
/// </summary>
public partial class MascotWindow : Window
{
    private readonly MascotViewModel _viewModel;
    private readonly AlphaWindowHost _host;

    public bool IsClickThrough { get; private set; }

    public MascotWindow(MascotViewModel viewModel, AppLaunchOptions options,
        WindowStateService states, MonitorService monitors, AppSettings settings)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;

        // WPF accepts AllowsTransparency only before the window is shown, so it is set in the
        // constructor.
        AllowsTransparency = !options.NoTransparency;
        ShowInTaskbar = options.ShowInTaskbar;
        Topmost = settings.Character.AlwaysOnTop;
        IsClickThrough = settings.Character.ClickThrough;
        if (options.NoTransparency)
        {
            Background = SystemColors.WindowBrush;
        }

        // The hit tester is passed as a delegate, so the host reads whatever the view model holds
        // at the time of the call.
        _host = new AlphaWindowHost(this, options.ShowInTaskbar, IsClickThrough,
            () => _viewModel.HitTester);

        // Attach waits for SourceInitialized because the native window handle exists only from
        // that point.
        SourceInitialized += (_, _) => _host.Attach();
        Loaded += async (_, _) =>
        {
            // 既定の表情ですぐ描画する。
            var dpi = VisualTreeHelper.GetDpi(this);
            var assetDirectory = Path.Combine(AppContext.BaseDirectory, "assets", "characters", "tokino");
            _viewModel.Load(assetDirectory, "default", dpi.DpiScaleX);
            // 素材の事前読み込みを別スレッドで行う。
            _ = Task.Run(() => _viewModel.Preload(assetDirectory, dpi.DpiScaleX));

            var saved = await states.LoadAsync("tokino");
            if (saved is not null)
            {
                // Saved coordinates are physical pixels, so the size is scaled too and Clamp works
                // in one unit; the result is divided back to WPF units. For example, X 1920 at
                // DpiScaleX 1.5 gives Left 1280.
                var clamped = monitors.Clamp(new Point(saved.X, saved.Y),
                    new Size(ActualWidth * dpi.DpiScaleX, ActualHeight * dpi.DpiScaleY));
                Left = clamped.X / dpi.DpiScaleX;
                Top = clamped.Y / dpi.DpiScaleY;
            }

            if (options.NoTransparency)
            {
                _host.ApplyOpaqueRegion();
            }
        };
        DpiChanged += (_, e) =>
        {
            _viewModel.Load(
                Path.Combine(AppContext.BaseDirectory, "assets", "characters", "tokino"),
                _viewModel.Expression, e.NewDpi.DpiScaleX);
        };

        MouseLeftButtonDown += (_, e) =>
        {
            if (_viewModel.IsInteractive && e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
                // The drag loop consumes the button release, so the up handlers (the position save,
                // a script's click wait) are raised here once it returns.
                RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left) { RoutedEvent = MouseLeftButtonUpEvent });
            }
        };
        MouseLeftButtonUp += async (_, _) =>
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            await states.SaveAsync("tokino", (int)(Left * dpi.DpiScaleX), (int)(Top * dpi.DpiScaleY), IsVisible);
        };
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += (_, _) =>
        {
            // The window may only be changed on its UI thread, and this event handler is not
            // guaranteed to run there.
            Dispatcher.Invoke(() =>
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                var clamped = monitors.Clamp(new Point(Left * dpi.DpiScaleX, Top * dpi.DpiScaleY),
                    new Size(ActualWidth * dpi.DpiScaleX, ActualHeight * dpi.DpiScaleY));
                Left = clamped.X / dpi.DpiScaleX;
                Top = clamped.Y / dpi.DpiScaleY;
            });
        };
    }

    public void SetClickThrough(bool enabled)
    {
        IsClickThrough = enabled;
        _host.SetClickThrough(enabled);
    }
}
