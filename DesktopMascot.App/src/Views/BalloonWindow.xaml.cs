/*
 * Shows the mascot's speech balloon as a separate window of styled text runs, some of them
 * clickable links, and keeps it placed beside the mascot window. Several things queue FollowMascot
 * at Loaded priority: the mascot's move, resize and DPI events once attached, the balloon's own
 * resize, and each ShowContent. Queuing this way means placement runs after layout has settled.
 * FollowMascot works in physical screen pixels through Win32 calls, prefers the mascot's left
 * side, and clamps into the monitor work area. Closing only hides the window.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using DesktopMascot.App.Services;

namespace DesktopMascot.App.Views;

/// <summary>
/// One styled piece of balloon text. A non-null LinkAction makes it a hyperlink whose click raises
/// LinkInvoked with LinkAction and then runs ClickAction if one is set.
/// </summary>
public sealed class BalloonTextRun
{
    public required string Text { get; init; }
    public string? LinkAction { get; init; }
    public Func<Task>? ClickAction { get; init; }
    public Rect Bounds { get; internal set; }
    public Color Color { get; init; } = Colors.Black;
    public double FontSize { get; init; } = 14;
    public FontWeight FontWeight { get; init; } = FontWeights.Normal;
}

public partial class BalloonWindow : Window
{
    private readonly MonitorService _monitors;
    private MascotWindow? _mascot;
    /// <summary>
    /// SetWindowPos flags that keep the current size and z-order and do not activate the balloon,
    /// so moving it does not take focus from another window.
    /// </summary>
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    public event EventHandler<string>? LinkInvoked;

    public BalloonWindow(MonitorService monitors)
    {
        _monitors = monitors;
        InitializeComponent();
        SizeChanged += (_, _) => ScheduleFollowMascot();
    }

    /// <summary>
    /// The immediate FollowMascot does nothing until both windows are visible; after that, the
    /// subscribed events keep the placement current.
    /// </summary>
    public void Attach(MascotWindow mascot)
    {
        _mascot = mascot;
        mascot.LocationChanged += (_, _) => ScheduleFollowMascot();
        mascot.SizeChanged += (_, _) => ScheduleFollowMascot();
        mascot.DpiChanged += (_, _) => ScheduleFollowMascot();
        FollowMascot();
    }

    /// <summary>With show false the content changes without showing a hidden balloon.</summary>
    public void ShowContent(IEnumerable<BalloonTextRun> runs, bool show = true)
    {
        // Every call builds a fresh document that replaces the previous content, so runs do not
        // accumulate across calls.
        var document = new FlowDocument { PagePadding = new Thickness(0) };
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        foreach (var item in runs)
        {
            Inline inline;
            if (item.LinkAction is null)
            {
                inline = new Run(item.Text);
            }
            else
            {
                var link = new Hyperlink(new Run(item.Text)) { Tag = item };
                link.Click += async (_, _) =>
                {
                    var run = (BalloonTextRun)link.Tag;
                    LinkInvoked?.Invoke(this, run.LinkAction!);
                    if (run.ClickAction is not null)
                    {
                        // A failing ClickAction is logged instead of rethrown, because the handler
                        // is async void and an escaping exception would reach the dispatcher.
                        try { await run.ClickAction(); }
                        catch (Exception ex) { Serilog.Log.Error(ex, "バルーンリンクの実行に失敗しました"); }
                    }
                };
                inline = link;
            }
            inline.Foreground = new SolidColorBrush(item.Color);
            inline.FontSize = item.FontSize;
            inline.FontWeight = item.FontWeight;
            paragraph.Inlines.Add(inline);
        }
        document.Blocks.Add(paragraph);
        Viewer.Document = document;
        if (show && !IsVisible)
        {
            Show();
        }
        // Placement is queued rather than run now, so it uses the balloon's size after the new
        // document has been laid out.
        Dispatcher.BeginInvoke(FollowMascot, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Hidden rather than closed, so later replies and scripts can show it again.
        e.Cancel = true;
        Hide();
    }

    private void ScheduleFollowMascot()
    {
        Dispatcher.BeginInvoke(FollowMascot, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void FollowMascot()
    {
        if (_mascot is null || !_mascot.IsVisible || !IsVisible)
        {
            return;
        }
        var mascotHwnd = new WindowInteropHelper(_mascot).Handle;
        var balloonHwnd = new WindowInteropHelper(this).Handle;
        // GetWindowRect returns device pixels, so all the arithmetic below is in physical pixels
        // and DPI scaling is applied by hand.
        if (mascotHwnd == IntPtr.Zero || balloonHwnd == IntPtr.Zero || !GetWindowRect(mascotHwnd, out var mascot) || !GetWindowRect(balloonHwnd, out var balloon))
        {
            return;
        }
        var center = new Point((mascot.Left + mascot.Right) / 2.0, (mascot.Top + mascot.Bottom) / 2.0);
        var area = _monitors.GetWorkArea(center);
        var width = balloon.Right - balloon.Left;
        var height = balloon.Bottom - balloon.Top;
        // At 150% scaling the gap is round(10 × 1.5) = 15 pixels; below 80% scaling it floors at
        // 8.
        var gap = Math.Max(8, (int)Math.Round(10 * VisualTreeHelper.GetDpi(_mascot).DpiScaleX));
        // The balloon goes left of the mascot first. Example: mascot Left 200, Right 400, balloon
        // width 300, gap 15 gives 200 − 300 − 15 = −115. That is off a work area starting at 0, so
        // it moves right to 400 + 15 = 415.
        var left = mascot.Left - width - gap;
        if (left < area.Left)
        {
            left = mascot.Right + gap;
        }
        // The upper bound is kept at least area.Left, so a balloon wider than the work area is
        // pinned to its left edge instead of producing an inverted clamp range.
        left = (int)Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - width));
        // The balloon's top sits slightly below the mascot's top. Example: mascot height 600 at
        // 150% scaling gives min(72 × 1.5 = 108, 600 × 0.12 = 72) = 72 pixels down.
        var bodyTop = mascot.Top + Math.Min(72 * VisualTreeHelper.GetDpi(_mascot).DpiScaleY, (mascot.Bottom - mascot.Top) * 0.12);
        var top = (int)Math.Clamp(bodyTop, area.Top, Math.Max(area.Top, area.Bottom - height));
        SetWindowPos(balloonHwnd, IntPtr.Zero, left, top, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
    }

    /// <summary>
    /// Sequential int fields in the same order as the Win32 RECT structure that GetWindowRect
    /// fills.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
