/*
 * Makes a WPF window a shaped overlay whose see-through pixels let the mouse reach what lies
 * beneath. Attach sets extended styles and hooks the message loop. There WndProc asks the hit
 * tester, fetched anew through the delegate on each use, whether the pixel under the cursor is
 * opaque. ApplyOpaqueRegion instead clips the window to its opaque pixels. The click-through flag
 * makes the whole window ignore the mouse and turns the per-pixel test off.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace DesktopMascot.App.Rendering;

public sealed class AlphaWindowHost
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;
    private const int WmNcHitTest = 0x0084;
    private const int HtTransparent = -1;
    private const int RgnOr = 2;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint handle, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint handle, int index, nint value);
    [DllImport("gdi32.dll", EntryPoint = "CreateRectRgn")] private static extern nint CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll", EntryPoint = "CombineRgn")] private static extern int CombineRgn(nint dest, nint source1, nint source2, int mode);
    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")] private static extern bool DeleteObject(nint value);
    [DllImport("user32.dll", EntryPoint = "SetWindowRgn")] private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);

    private readonly Window _window;
    private readonly bool _showInTaskbar;
    private bool _clickThrough;
    private readonly Func<AlphaHitTester?> _hitTester;

    public AlphaWindowHost(Window window, bool showInTaskbar, bool clickThrough, Func<AlphaHitTester?> hitTester)
    {
        _window = window;
        _showInTaskbar = showInTaskbar;
        _clickThrough = clickThrough;
        _hitTester = hitTester;
    }

    public void Attach()
    {
        var hwnd = new WindowInteropHelper(_window).Handle;
        // The window's handle must already exist. NOACTIVATE keeps clicks from taking focus,
        // TOOLWINDOW keeps the window off the taskbar, and TRANSPARENT lets all mouse input fall
        // through.
        var style = GetWindowLongPtr(hwnd, GwlExStyle).ToInt64() | WsExNoActivate;
        if (!_showInTaskbar) style |= WsExToolWindow;
        if (_clickThrough) style |= WsExTransparent;
        SetWindowLongPtr(hwnd, GwlExStyle, new nint(style));
        HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
    }

    public void SetClickThrough(bool enabled)
    {
        _clickThrough = enabled;
        var hwnd = new WindowInteropHelper(_window).Handle;
        // Before the handle exists only the flag is stored, and Attach applies it later.
        if (hwnd == nint.Zero) return;
        var style = GetWindowLongPtr(hwnd, GwlExStyle).ToInt64();
        style = enabled ? style | WsExTransparent : style & ~WsExTransparent;
        SetWindowLongPtr(hwnd, GwlExStyle, new nint(style));
    }

    public void ApplyOpaqueRegion()
    {
        var tester = _hitTester();
        if (tester is null) return;
        var hwnd = new WindowInteropHelper(_window).Handle;
        var region = CreateRectRgn(0, 0, 0, 0);
        // Each row is scanned for runs of opaque pixels, and every run adds a one-pixel-high
        // rectangle. Opaque x=3..5 on row 7 adds (3,7)-(6,8).
        for (var y = 0; y < tester.Height; y++)
        {
            var x = 0;
            while (x < tester.Width)
            {
                while (x < tester.Width && !tester.IsOpaqueAt(x, y)) x++;
                var start = x;
                while (x < tester.Width && tester.IsOpaqueAt(x, y)) x++;
                if (start < x)
                {
                    var row = CreateRectRgn(start, y, x, y + 1);
                    CombineRgn(region, region, row, RgnOr);
                    DeleteObject(row);
                }
            }
        }
        SetWindowRgn(hwnd, region, true);
    }

    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // Returning zero without setting handled leaves the hit test to default handling.
        if (message != WmNcHitTest || _clickThrough) return nint.Zero;

        var xy = lParam.ToInt64();
        // The low and high 16 bits hold signed screen x and y. 0x0064FFF6 gives x=-10, y=100, as
        // on a monitor left of the primary one.
        var screen = new Point(unchecked((short)(xy & 0xffff)), unchecked((short)((xy >> 16) & 0xffff)));
        var local = _window.PointFromScreen(screen);
        var dpi = VisualTreeHelper.GetDpi(_window);
        var tester = _hitTester();
        // Device-independent units are scaled back to device pixels to index the bitmap. Returning
        // HTTRANSPARENT passes the click to the window beneath.
        if (tester is not null && !tester.IsOpaqueAt((int)(local.X * dpi.DpiScaleX), (int)(local.Y * dpi.DpiScaleY)))
        {
            handled = true;
            return new nint(HtTransparent);
        }
        return nint.Zero;
    }
}
