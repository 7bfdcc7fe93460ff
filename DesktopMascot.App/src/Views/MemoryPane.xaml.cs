/*
 * Lists long-term memory items for the active character in an editable grid, fetching them again
 * and binding a fresh collection each time the window becomes visible. Save writes back every
 * item, changed or not, and then reloads; Delete removes the selected item and reloads. Closing
 * only hides the window, so it can be opened again.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DesktopMascot.App.Services;
using DesktopMascot.Core.Settings;

namespace DesktopMascot.App.Views;

/// <summary>長期記憶一覧。記憶の確認・編集・削除を行う。</summary>
public partial class MemoryPane : Window
{
    private readonly MemoryManagementService _memory;
    private readonly AppSettings _settings;
    private ObservableCollection<MemoryItem> _items = new();

    public MemoryPane(MemoryManagementService memory, AppSettings settings)
    {
        InitializeComponent();
        _memory = memory;
        _settings = settings;
        // Reloaded on every show, since the window only hides when closed.
        IsVisibleChanged += async (_, e) => { if ((bool)e.NewValue) await ReloadAsync(); };
    }

    private void Facts_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        => e.Column.IsReadOnly = e.PropertyName is nameof(MemoryItem.Id) or nameof(MemoryItem.CreatedAt);

    private async Task ReloadAsync()
    {
        var items = await _memory.ListAsync(_settings.Character.ActiveCharacterId);
        _items = new ObservableCollection<MemoryItem>(items);
        // Save_Click iterates this same collection, so it writes exactly the items bound to the
        // grid, including any edits made there.
        Facts.ItemsSource = _items;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // すべての項目を保存してから一覧を読み直す。
        foreach (var item in _items)
        {
            // Each update is awaited in turn, so an exception stops the loop and the reload below
            // is skipped.
            await _memory.UpdateAsync(item);
        }

        await ReloadAsync();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Facts.SelectedItem is MemoryItem item)
        {
            await _memory.DeleteAsync(item.Id);
            await ReloadAsync();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // 閉じても破棄せず非表示にし、次回も開けるようにする。
        e.Cancel = true;
        Hide();
    }
}
