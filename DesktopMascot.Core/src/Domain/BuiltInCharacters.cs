/*
 * Holds the fixed identifier of the built-in character, parsed once when the class is first used.
 */
namespace DesktopMascot.Core.Domain;

/// <summary>組み込みで提供するキャラクターの固定ID。</summary>
public static class BuiltInCharacters
{
    public static readonly Guid TokinoId = Guid.Parse("8e524e89-346c-4b2c-957f-d07e95f6a840");
}
