// Stand-in for LiveCharts.Wpf, which no registry serves here: the CartesianChart that the console's
// monitor pane names. The console sets no series on it, so it draws an empty area.
using System.Windows.Controls;

namespace LiveCharts.Wpf
{
    public class CartesianChart : Control
    {
    }
}
