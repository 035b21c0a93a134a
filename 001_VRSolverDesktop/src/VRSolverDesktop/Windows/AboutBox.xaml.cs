/*
 * Shows the application's version and the solver library's version in a dialog that hides instead
 * of closing, so the same instance can be shown again. The version fields are filled in when the
 * dialog is built. Cancel fills them in again, while OK records its result and calls SaveOptions.
 * Result reports which button was pressed.
 */
using ProblemLoader;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VRSolver;
using static System.Reflection.Assembly;

namespace VRSolverDesktop.Windows
{
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : Window
    {
        internal const int OK = 0;
        internal const int CANCEL = 1;
        internal int Result;
        public AboutBox()
        {
            this.InitializeComponent();
            SetCurrentValues();

            this.Closing += new System.ComponentModel.CancelEventHandler(Dialog_Closing);
            this.Loaded += new RoutedEventHandler(Dialog_Loaded);
        }

        private void SetCurrentValues()
        {
            Versionlabel.Content = GetVersionWithBuild(GetExecutingAssembly().GetName().Version);
            VRSolverVersionLabel.Content = VersionInfo.Version;
        }
        internal static string GetVersionMajorMinorBuild(Version version)
        {
            return version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Build.ToString();
        }
        private string GetVersion(Version version)
        {

            return version.Major.ToString() + "." + version.Minor.ToString();
        }
        internal static string GetVersionWithBuild(Version version)
        {

            return version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Build.ToString();
        }

        private void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Dialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding the window keeps the instance alive. The Close calls
            // in the button handlers therefore only hide it.
            e.Cancel = true;
            this.Visibility = System.Windows.Visibility.Hidden;
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Result = CANCEL;
            SetCurrentValues();
            this.Close();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.Result = OK;
            SaveOptions();
            this.Close();
        }
        private void SaveOptions()
        {
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Runs after the base call, once the window's native handle exists, so the title bar
            // buttons can be hidden.
            HelperFunctions.HideMinMaxCloseButtons(this);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                var key = e.Key;
            }
        }
    }
}
