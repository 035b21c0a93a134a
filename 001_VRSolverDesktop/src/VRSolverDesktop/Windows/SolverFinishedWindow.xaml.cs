/*
 * Simple notice window that builds its XAML, applies the shared title-bar helper once its handle
 * exists, and closes when OK is clicked.
 */
using System;
using System.Windows;

namespace VRSolverDesktop.Windows
{
    public partial class SolverFinishedWindow: Window
    {
        internal SolverFinishedWindow()
        {
            InitializeComponent();
        }//ctor

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HelperFunctions.HideMinMaxCloseButtons(this);
        }
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }//okButton_Click
    }//class
}//namespace
