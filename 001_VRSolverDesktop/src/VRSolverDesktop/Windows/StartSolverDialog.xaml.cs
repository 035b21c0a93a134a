/*
 * Asks the user to confirm starting the solver. The dialog hides instead of closing, and Result
 * records whether OK or Cancel was pressed. A checkbox turns the maximum-evaluations text box on
 * or off.
 */
using ProblemLoader;
using System;
using System.Windows;
using System.Windows.Controls;
using VRSolver;

namespace VRSolverDesktop
{
    /// <summary>
    /// Interaction logic for StartSolverDialog.xaml
    /// </summary>
    public partial class StartSolverDialog : Window
    {
        internal const int OK = 0;
        internal const int CANCEL = 1;
        internal int Result;
        public StartSolverDialog(Solution solution)
        {
            this.InitializeComponent();

            SetParams(solution);

            this.Closing += new System.ComponentModel.CancelEventHandler(Dialog_Closing);
            this.Loaded += new RoutedEventHandler(Dialog_Loaded);
        }
        private void SetParams(Solution solution)
        {

        }
        private void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Dialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding the window lets the same dialog be reused. The
            // button handlers' Close calls therefore only hide it.
            e.Cancel = true;
            this.Visibility = System.Windows.Visibility.Hidden;
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Result = CANCEL;
            this.Close();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.Result = OK;
            this.Close();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HelperFunctions.HideMinMaxCloseButtons(this);
        }

        private void maxEvalsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            MaxEvalsCheckBoxCheckChanged();
        }

        private void maxEvalsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            MaxEvalsCheckBoxCheckChanged();
        }
        /// <summary>
        /// Checking and unchecking both call this, so the text box is editable exactly when the
        /// checkbox is checked.
        /// </summary>
        private void MaxEvalsCheckBoxCheckChanged()
        {
            this.maxEvalsTextBox.IsEnabled = (bool)maxEvalsCheckBox.IsChecked;
        }
    }
}
