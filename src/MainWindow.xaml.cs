/*
 * Builds the window and, once it has loaded, gives it a new MainViewModel as the data context for
 * its bindings.
 */
using System.Windows;

namespace Dravonix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = new MainViewModel();
        }
    }
}
