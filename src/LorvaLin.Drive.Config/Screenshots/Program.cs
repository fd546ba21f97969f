/*
 * Declares two placement choices: centered or bottom-right.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorvaLin.Drive.Screenshots;

internal enum Placement { Center, BottomRight }
