/*
 * Replaces the button's Background with an ImageBrush built from one of three images as the mouse
 * enters, leaves, presses and releases. A null pressed image falls back to the hover image, and a
 * null hover image falls back to the normal image.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DesktopMascot.App.Views;

/// <summary>
/// 画像で見た目を切り替えるボタン。
/// 通常・ホバー・押下の 3 枚の画像から背景ブラシを差し替える。
/// </summary>
public sealed class MascotButton : Button
{
    /// <summary>通常表示の画像。</summary>
    public ImageSource? NormalImage { get; set; }

    /// <summary>ホバー表示の画像（null なら通常画像）。</summary>
    public ImageSource? HoverImage { get; set; }

    /// <summary>押下表示の画像（null ならホバー又は通常画像）。</summary>
    public ImageSource? PressedImage { get; set; }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        Apply(NormalImage);
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        Apply(HoverImage ?? NormalImage);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        Apply(NormalImage);
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        // The preview variants run in the tunnelling phase, before the Button's own handling of
        // the click.
        Apply(PressedImage ?? HoverImage ?? NormalImage);
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        // The pointer can leave the button while it is held down, so IsMouseOver picks either the
        // hover or the normal image.
        Apply(IsMouseOver ? (HoverImage ?? NormalImage) : NormalImage);
    }

    private void Apply(ImageSource? source)
    {
        // A null image leaves the current Background unchanged; with NormalImage null, the button
        // keeps its styled background.
        if (source is not null)
        {
            Background = new ImageBrush(source);
        }
    }
}
