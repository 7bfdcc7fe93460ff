/*
 * An immutable screen coordinate pair with value equality, compared by X and Y.
 */
namespace DesktopMascot.Core.Domain;

public readonly record struct ScreenPoint(double X, double Y);
