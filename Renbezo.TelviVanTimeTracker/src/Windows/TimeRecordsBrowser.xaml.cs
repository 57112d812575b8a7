using System.Windows;

namespace Renbezo.TelviVanTimeTracker.Windows
{
  /// <summary>
  /// Searches, breaks down and exports the time records; its DataContext is a
  /// TimeRecordsBrowserViewModel.
  /// </summary>
  public partial class TimeRecordsBrowser : Window
  {
    public TimeRecordsBrowser()
    {
      InitializeComponent();
    }
  }
}
