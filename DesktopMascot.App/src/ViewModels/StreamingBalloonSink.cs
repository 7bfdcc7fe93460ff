/*
 * Streams AI response text into the balloon while driving the character's busy flag and expression
 * through Begin, then Append, then Complete, Cancel or Fail. Each redraw replaces the balloon
 * content with the whole accumulated text as one black 14-point run.
 */
using System.Windows;
using System.Windows.Media;
using DesktopMascot.App.Views;
using DesktopMascot.Core.Domain;
using Expression = DesktopMascot.Core.Domain.Expression;

namespace DesktopMascot.App.ViewModels;

/// <summary>Routes response streaming into the native XAML balloon.</summary>
public sealed class StreamingBalloonSink(BalloonWindow balloon, CharacterState state)
{
    private string _text = "";
    public void Begin()
    {
        _text = "";
        state.SetBusy(true, ChangeSource.Ai);
        state.SetExpression(Expression.Think, ChangeSource.Ai);
        Update();
    }
    public void Append(string text)
    {
        _text += text;
        Update();
    }
    public void Complete()
    {
        state.SetBusy(false, ChangeSource.Ai);
        state.SetExpression(Expression.Default, ChangeSource.Ai);
        Update();
    }
    /// <summary>
    /// Leaves the text and balloon untouched, so the partial reply already shown stays visible.
    /// </summary>
    public void Cancel()
    {
        state.SetBusy(false, ChangeSource.Ai);
        state.SetExpression(Expression.Default, ChangeSource.Ai);
    }
    public void Fail(string message, Expression expression)
    {
        _text = message;
        state.SetBusy(false, ChangeSource.Ai);
        state.SetExpression(expression, ChangeSource.Ai);
        Update();
    }
    /// <summary>
    /// Invoke runs the redraw synchronously on the balloon's UI thread, so the sink can be fed from
    /// other threads.
    /// </summary>
    private void Update() => balloon.Dispatcher.Invoke(() => balloon.ShowContent([
        new BalloonTextRun { Text = _text, Color = Colors.Black, FontSize = 14 }
    ]));
}
