/*
 * Plain modal window used while a file loads; it builds its XAML and calls the shared title-bar
 * helper once its window handle exists.
 */
using System;
using System.Windows;

namespace VRSolverDesktop.Windows
{
    public partial class ProgressDialog : Window
    {
        public ProgressDialog()
        {
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HelperFunctions.HideMinMaxCloseButtons(this);
        }
    }//class
}//namespace
