/*
 * Bare window that builds its XAML and calls the shared title-bar helper once it has loaded.
 */
using System.Windows;

namespace VRSolverDesktop.Windows
{
    public partial class StatusWindow : Window
    {
        internal StatusWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            HelperFunctions.HideMinMaxCloseButtons(this);
        }
    }
}
