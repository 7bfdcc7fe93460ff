/*
 * Holds the mascot's current sprite and hit tester for the view, loading both from
 * SpriteRepository for an asset directory, expression and DPI scale. Expression changes go through
 * CharacterState: SetExpression with an enum updates the state, whose Changed event reloads the
 * sprite by the lowercased expression name, using the directory and scale kept from the last Load.
 */
using System.ComponentModel;
using DesktopMascot.App.Rendering;
using System.Windows.Media.Imaging;
using DesktopMascot.Core.Domain;

namespace DesktopMascot.App.ViewModels;

public sealed class MascotViewModel : INotifyPropertyChanged
{
    private readonly SpriteRepository _sprites;
    private readonly CharacterState _state;
    private BitmapSource? _currentSprite;
    private string _assetDirectory = "";
    private double _dpiScale = 1.0;

    public string Expression { get; private set; } = "default";

    public MascotViewModel(SpriteRepository sprites, CharacterState state)
    {
        _sprites = sprites;
        _state = state;
        // The enum value's name is lowercased to form the sprite key passed to Load.
        state.Changed += (_, _) => SetExpression(state.Expression.ToString().ToLowerInvariant());
    }

    public BitmapSource? CurrentSprite
    {
        get => _currentSprite;
        private set { _currentSprite = value; OnChanged(); }
    }

    public AlphaHitTester? HitTester { get; private set; }
    public bool IsInteractive => _state.IsInteractive;

    public void Preload(string directory, double dpiScale) => _sprites.Preload(directory, dpiScale);

    /// <summary>
    /// Directory and scale are kept so later expression changes reload from the same place; before
    /// the first call they are an empty directory and 1.0.
    /// </summary>
    public void Load(string directory, string expression, double dpiScale)
    {
        _assetDirectory = directory; _dpiScale = dpiScale;
        Expression = expression;
        var asset = _sprites.Load(directory, expression, dpiScale);
        CurrentSprite = asset.Image; HitTester = asset.HitTester;
    }

    public void SetExpression(string expression)
        => Load(_assetDirectory, expression, _dpiScale);

    public void SetExpression(Expression expression, ChangeSource source)
        => _state.SetExpression(expression, source);

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));
}
