using System.Runtime.InteropServices;

namespace DesktopMascot.App.Infrastructure;

public interface IIdleTimeProvider
{
    /// <summary>Time since the user last used the keyboard or mouse.</summary>
    TimeSpan GetIdleTime();
}

public sealed class WindowsIdleTimeProvider : IIdleTimeProvider
{
    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    public TimeSpan GetIdleTime()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Both counters are milliseconds since boot; the unsigned difference survives wrap-around.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }
}
