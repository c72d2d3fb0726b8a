// Stand-in for MaterialDesignThemes.Wpf, which no registry serves here: TransitioningContent, the
// control the console's XAML names, under the library's xmlns. It shows its content without the
// library's slide animation.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf.Transitions")]

namespace MaterialDesignThemes.Wpf.Transitions
{
    public class TransitioningContent : ContentControl
    {
    }
}
