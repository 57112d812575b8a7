using System.Windows;

namespace Renbezo.TelviVanTimeTracker
{
  /// <summary>
  /// Asks for the customer of a new project; its DataContext is a NewProjectViewModel. Cancel
  /// (IsCancel) closes it with DialogResult false.
  /// </summary>
  public partial class NewProjectWindow : Window
  {
    public NewProjectWindow()
    {
      InitializeComponent();
    }

    void OkClick(object sender, RoutedEventArgs e)
    {
      DialogResult = true;
    }
  }
}
