/*
 * Browses stored conversation sessions. The session list is fetched again through
 * ConversationLogService with the search box text each time the window becomes visible or Search
 * is clicked, and selecting a session loads its messages into the second list. Delete and Export
 * act on the selected session: Delete asks for confirmation first, and Export writes Markdown or
 * JSON through ConversationExporter. Closing hides the window instead of disposing it, so one
 * instance is reused.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DesktopMascot.App.Services;

namespace DesktopMascot.App.Views;

/// <summary>会話ログのビューア。</summary>
public partial class LogViewerWindow : Window
{
    private readonly ConversationLogService _logs;
    private readonly ConversationExporter _exporter;

    public LogViewerWindow(ConversationLogService logs, ConversationExporter exporter)
    {
        InitializeComponent();
        _logs = logs;
        _exporter = exporter;
        // Reloaded on every show, since the window only hides when closed.
        IsVisibleChanged += async (_, e) => { if ((bool)e.NewValue) await ReloadAsync(); };
    }

    private async Task ReloadAsync()
    {
        Sessions.ItemsSource = await _logs.ListSessionsAsync(SearchText.Text);
        // Cleared so the messages of a session that may no longer be listed are not left on
        // screen.
        Messages.ItemsSource = null;
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private async void Sessions_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pattern check also skips the case where the selection has been cleared, for example
        // when a reload replaces ItemsSource.
        if (Sessions.SelectedItem is LogSessionItem session)
        {
            Messages.ItemsSource = await _logs.LoadMessagesAsync(session.Id);
        }
    }

    /// <summary>選択セッションを削除する（確認あり）。</summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Sessions.SelectedItem is not LogSessionItem session)
        {
            return;
        }

        if (MessageBox.Show("このセッションを削除しますか？", "確認", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            return;
        }

        await _logs.DeleteSessionAsync(session.Id);
        // Reloading after the delete drops the removed session from the list.
        await ReloadAsync();
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (Sessions.SelectedItem is not LogSessionItem session)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = session.Title,
            DefaultExt = ".md",
            Filter = "Markdown (*.md)|*.md|JSON (*.json)|*.json",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // FilterIndex is 1-based, so 2 is the JSON entry; any other index exports Markdown.
        if (dialog.FilterIndex == 2)
        {
            await _exporter.ExportJsonAsync(session, dialog.FileName);
        }
        else
        {
            await _exporter.ExportMarkdownAsync(session, dialog.FileName);
        }
    }

    /// <summary>
    /// 閉じても破棄せず非表示にし、次回も開けるようにする。
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }
}
