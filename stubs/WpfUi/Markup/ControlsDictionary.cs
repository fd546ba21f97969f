// Stand-in for WPF-UI (Wpf.Ui; not served by NuGet here), written from this project's callers.
// Empty: the stand-in's controls keep the look of the plain WPF controls they derive from.
using System.Windows;

namespace Wpf.Ui.Markup;

public class ControlsDictionary : ResourceDictionary
{
}
