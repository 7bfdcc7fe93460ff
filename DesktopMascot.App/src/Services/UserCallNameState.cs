/*
 * Holds one shared string; volatile reads and writes let threads see each other's latest value.
 */
namespace DesktopMascot.App.Services;

public sealed class UserCallNameState
{
    private string _value;

    public UserCallNameState(string initialValue)
    {
        _value = initialValue;
    }

    public string Value
    {
        get => Volatile.Read(ref _value);
        set => Volatile.Write(ref _value, value);
    }
}
