/*
 * Collects an OpenAI API key and a file-association choice in a dialog; both Save and Skip close
 * it with DialogResult true.
 */
using System.Windows;

namespace DesktopMascot.App.Views;

/// <summary>
/// 初回起動・再セットアップウィザード。
/// API キーの入力と .mct ファイルの関連付け有無を受け取る。
/// </summary>
public partial class FirstRunWizard
{
    public FirstRunWizard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Trimmed, so whitespace pasted around the key is dropped.
    /// </summary>
    public string OpenAiApiKey => ApiKey.Password.Trim();

    public bool RegisterMctFileType => RegisterMct.IsChecked == true;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // 入力を保持しない。
        ApiKey.Clear();
        DialogResult = true;
    }
}
