namespace DesktopMascot.Core.Domain;


/// <summary>Origin of a value or character change.</summary>
public enum ChangeSource { User, Script, Ai, System }
