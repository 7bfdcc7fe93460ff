/*
 * Code-behind for the chat window: the buttons and Enter forward to ChatViewModel, and closing
 * only hides the window.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DesktopMascot.App.ViewModels;

namespace DesktopMascot.App.Views;

public partial class ChatWindow : Window
{
    private readonly ChatViewModel _viewModel;

    public ChatWindow(ChatViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.SendAsync();
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => _viewModel.Cancel();

    private async void Input_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends unless Shift is the only modifier held; Shift+Enter is left to the input
        // box.
        if (e.Key == Key.Enter && Keyboard.Modifiers != ModifierKeys.Shift)
        {
            e.Handled = true;
            await _viewModel.SendAsync();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }
}
