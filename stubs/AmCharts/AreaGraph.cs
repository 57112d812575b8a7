// Stand-in for the amCharts Quick Charts library (AmCharts.Windows.QuickCharts), which no package
// registry serves. The package constructor only creates an AreaGraph, so this holds that class
// alone; it draws nothing.
namespace AmCharts.Windows.QuickCharts
{
    /// <summary>
    /// Stand-in for the Quick Charts area graph; it has no members.
    /// </summary>
    public class AreaGraph
    {
    }
}
