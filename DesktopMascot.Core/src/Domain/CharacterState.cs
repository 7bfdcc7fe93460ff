/*
 * Holds a character's mutable display state. Each setter stores its value and then raises Changed
 * with the given ChangeSource, so subscribers read the updated properties inside their handlers.
 */
namespace DesktopMascot.Core.Domain;

public sealed class CharacterStateChangedEventArgs : EventArgs
{
    public CharacterStateChangedEventArgs(ChangeSource source)
    {
        Source = source;
    }

    public ChangeSource Source { get; }
}

public sealed class CharacterState
{
    /// <summary>
    /// Raised after every setter call, even when the new value equals the old one. The
    /// null-conditional invoke skips it when nothing is subscribed.
    /// </summary>
    public event EventHandler<CharacterStateChangedEventArgs>? Changed;

    public Expression Expression { get; private set; }

    public ScreenPoint Position { get; private set; }

    /// <summary>
    /// A new state starts visible and interactive but not busy.
    /// </summary>
    public bool IsVisible { get; private set; } = true;

    public bool IsInteractive { get; private set; } = true;

    public bool IsBusy { get; private set; }

    public void SetExpression(Expression value, ChangeSource source)
    {
        Expression = value;
        // Raised after the assignment so handlers see the new Expression.
        Changed?.Invoke(this, new CharacterStateChangedEventArgs(source));
    }

    public void MoveTo(ScreenPoint value, TimeSpan duration, ChangeSource source)
    {
        Position = value;
        Changed?.Invoke(this, new CharacterStateChangedEventArgs(source));
    }

    public void SetVisible(bool value, ChangeSource source)
    {
        IsVisible = value;
        Changed?.Invoke(this, new CharacterStateChangedEventArgs(source));
    }

    public void SetInteractive(bool value, ChangeSource source)
    {
        IsInteractive = value;
        Changed?.Invoke(this, new CharacterStateChangedEventArgs(source));
    }

    public void SetBusy(bool value, ChangeSource source)
    {
        IsBusy = value;
        Changed?.Invoke(this, new CharacterStateChangedEventArgs(source));
    }
}
