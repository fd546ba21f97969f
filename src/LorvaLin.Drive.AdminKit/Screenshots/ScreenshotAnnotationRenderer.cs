/*
 * Defines an internal enum with two placement values: Center and BottomRight.
 */
namespace LorvaLin.Drive.Screenshots;

internal enum Placement
{
    Center,
    BottomRight,
}
