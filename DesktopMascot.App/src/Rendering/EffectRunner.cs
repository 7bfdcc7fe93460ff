/*
 * Runs eased opacity and position animations on windows and tracks each one with a task. While any
 * animation is tracked, the shared character state is marked not interactive. It is marked
 * interactive again when the last one finishes or when everything is cancelled. Starting a new
 * animation on a property that is already animating cancels the earlier task.
 */
using System.Windows;
using System.Windows.Media.Animation;
using DesktopMascot.Core.Domain;

namespace DesktopMascot.App.Rendering;

public sealed class EffectRunner
{
    private sealed record RunningAnimation(Window Target, DependencyProperty Property, TaskCompletionSource Completion);

    private readonly CharacterState _state;
    private readonly List<RunningAnimation> _running = [];

    public EffectRunner(CharacterState state) => _state = state;

    public Task FadeAsync(Window target, double from, double to, TimeSpan duration) =>
        Run(target, Window.OpacityProperty, from, to, duration);

    public Task MoveAsync(Window target, Point to, TimeSpan duration)
    {
        // Both axes start from the window's current position and finish together.
        var x = Run(target, Window.LeftProperty, target.Left, to.X, duration);
        var y = Run(target, Window.TopProperty, target.Top, to.Y, duration);
        return Task.WhenAll(x, y);
    }

    public Task WaitAllAsync()
    {
        // Waits only for animations running at this moment. With none it completes at once, and if
        // one is cancelled the wait ends as cancelled.
        lock (_running) return Task.WhenAll(_running.Select(x => x.Completion.Task).ToArray());
    }

    public void CancelAll()
    {
        RunningAnimation[] animations;
        lock (_running) { animations = _running.ToArray(); _running.Clear(); }
        foreach (var animation in animations)
        {
            // Passing null removes the animation, so the property returns to its value without it.
            animation.Target.BeginAnimation(animation.Property, null);
            animation.Completion.TrySetCanceled();
        }
        _state.SetInteractive(true, ChangeSource.System);
    }

    private Task Run(Window target, DependencyProperty property, double from, double to, TimeSpan duration)
    {
        // A zero duration sets the value at once and leaves interactivity unchanged.
        if (duration == TimeSpan.Zero)
        {
            target.SetValue(property, to);
            return Task.CompletedTask;
        }

        // Continuations run asynchronously, not inside the Completed handler.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var running = new RunningAnimation(target, property, completion);
        var animation = new DoubleAnimation(from, to, duration)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
            FillBehavior = FillBehavior.Stop
        };
        animation.Completed += (_, _) =>
        {
            // FillBehavior.Stop drops the animated value when the clock ends, so the final value
            // is written as the base value.
            target.SetValue(property, to);
            Remove(running);
            completion.TrySetResult();
        };

        RunningAnimation[] replaced;
        lock (_running)
        {
            // BeginAnimation replaces a running animation of the same property without raising its
            // Completed, so the replaced entry is ended here.
            replaced = [.. _running.Where(x => x.Target == target && x.Property == property)];
            _running.RemoveAll(replaced.Contains);
            _running.Add(running);
        }
        foreach (var previous in replaced) previous.Completion.TrySetCanceled();
        _state.SetInteractive(false, ChangeSource.System);
        target.BeginAnimation(property, animation);
        return completion.Task;
    }

    private void Remove(RunningAnimation animation)
    {
        bool shouldRestore;
        lock (_running)
        {
            _running.Remove(animation);
            shouldRestore = _running.Count == 0;
        }
        if (shouldRestore) _state.SetInteractive(true, ChangeSource.System);
    }
}
