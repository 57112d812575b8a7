using System.Windows;

namespace Renbezo.TelviVanTimeTracker
{
  /// <summary>
  /// Asks for the annotation of a stopped time segment; its DataContext is an AnnotationViewModel.
  /// Cancel (IsCancel) closes it with DialogResult false.
  /// </summary>
  public partial class AnnotationWindow : Window
  {
    public AnnotationWindow()
    {
      InitializeComponent();
    }

    void OkClick(object sender, RoutedEventArgs e)
    {
      DialogResult = true;
    }
  }
}
