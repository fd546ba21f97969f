/*
 * Defines the two placement choices: centered or bottom-right.
 */
namespace LorvaLin.Drive.Screenshots;

enum Placement
{
    Center, BottomRight
}
