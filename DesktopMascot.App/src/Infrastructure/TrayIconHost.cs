using System.Windows;
using DesktopMascot.App.Views;
using Forms = System.Windows.Forms;

namespace DesktopMascot.App.Infrastructure;

/// <summary>The notification-area icon and its menu.</summary>
public sealed class TrayIconHost(ChatWindow chat, SettingsWindow settings, LogViewerWindow logs, MemoryPane memory) : IDisposable
{
    private Forms.NotifyIcon? _icon;

    public void Show()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("チャット", null, (_, _) => Open(chat));
        menu.Items.Add("設定", null, (_, _) => Open(settings));
        menu.Items.Add("会話ログ", null, (_, _) => Open(logs));
        menu.Items.Add("記憶", null, (_, _) => Open(memory));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("終了", null, (_, _) => Application.Current.Shutdown());
        _icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "ときの",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => Open(chat);
    }

    private static void Open(Window window)
    {
        window.Show();
        window.Activate();
    }

    public void Dispose() => _icon?.Dispose();
}
