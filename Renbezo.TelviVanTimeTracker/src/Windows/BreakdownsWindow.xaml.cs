using System.Windows;

namespace Renbezo.TelviVanTimeTracker.Windows
{
  /// <summary>
  /// Shows the hours per customer, project and service; its DataContext is a BreakdownsViewModel.
  /// </summary>
  public partial class BreakdownsWindow : Window
  {
    public BreakdownsWindow()
    {
      InitializeComponent();
    }
  }
}
