/*
 * Asks the user, on the UI thread, to approve an AI tool call, showing the tool name and argument
 * JSON in a Yes/No warning box; only Yes approves.
 */
using System.Windows;
using DesktopMascot.Core.Ai;

namespace DesktopMascot.App.Services;

public sealed class WpfToolConfirmation : IToolConfirmation
{
    public async Task<bool> ConfirmAsync(string toolName, string argumentsJson, CancellationToken ct)
    {
        return await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var result = MessageBox.Show($"AI が次のツールを実行しようとしています。\n{toolName}\n\n{argumentsJson}",
                "ツール実行の確認", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            return result == MessageBoxResult.Yes;
        });
    }
}
