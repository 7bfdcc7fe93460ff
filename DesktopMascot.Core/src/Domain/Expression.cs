namespace DesktopMascot.Core.Domain;

/// <summary>Expression category used for animation selection.</summary>
public enum Expression
{
    /// <summary>
    /// Expression categories for animation selection; Default is the first member, so it is also
    /// the zero value of an unset Expression.
    /// </summary>
    Default,
    Laugh,
    Smile,
    Sad,
    Angry,
    Surprise,
    Wink,
    Sleep,
    Blush,
    Ask,
    Bye,
    Think,
    Sweat,
}
