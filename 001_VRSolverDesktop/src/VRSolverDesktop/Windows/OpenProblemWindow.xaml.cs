/*
 * Lets the user pick a data file and hands it to the main window to open, closing itself when that
 * succeeds. Excel files are opened behind a modal progress dialog, whose Loaded handler does the
 * open and then closes it; other extensions are opened directly with this window passed as the
 * owner argument. Closing is intercepted so the window is only hidden, which keeps the instance
 * and its file dialog reusable.
 */
using System;
using System.Windows;
using Microsoft.Win32;

namespace VRSolverDesktop.Windows
{
    public partial class OpenProblemWindow: Window
    {
        internal const Int32 OK = 0, CANCEL = 1;
        internal Int32 Result;

        /// <summary>
        /// Created on the first selection and then kept, so its filter, title and the
        /// InitialDirectory set after each pick carry over to later selections.
        /// </summary>
        private OpenFileDialog openFileDialog = null;
        private MainWindow mainWindow = null;
        private ProgressDialog progressDialog;

        public OpenProblemWindow(MainWindow mainWindow)
        {
            InitializeComponent();
            this.mainWindow = mainWindow;
            Closing += new System.ComponentModel.CancelEventHandler(Dialog_Closing);
            Loaded += new RoutedEventHandler(Dialog_Loaded);
        }//ctor

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HelperFunctions.HideMinMaxCloseButtons(this);
        }

        private void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Dialog_Closing(
            object sender, 
            System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding instead turns every Close() in this class into a
            // hide, so the window object and its fields survive for reuse.
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;
        }//Dialog_Closing

        private void cancelButton_Click(
            object sender, 
            RoutedEventArgs e)
        {
            Result = CANCEL;
            this.Close();
        }//cancelButton_Click

        private void okButton_Click(
            object sender, 
            RoutedEventArgs e)
        {
        }//okButton_Click

        private void SelectFileButtonClick(
            object sender,
            RoutedEventArgs e)
        {
            if (openFileDialog == null)
            {
                openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Data Files (*.xlsx;*.json;*.sol)|*.xlsx;*.json;*.sol|All files (*.*)|*.*";
                openFileDialog.Title = "Select a Data File";
            }

            var result = openFileDialog.ShowDialog();
            // ShowDialog returns a nullable bool that is true only when the user confirmed a file.
            if (result.Value)
            {
                openFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                var fi = new System.IO.FileInfo(openFileDialog.FileName);
                // Extension includes the dot and is compared case-insensitively, so Data.XLSX also
                // takes the progress path; .json, .sol and anything picked under All files go
                // straight to OpenFile.
                if (fi.Extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    progressDialog = new ProgressDialog();
                    progressDialog.Title = "Loading...";
                    progressDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    progressDialog.Owner = this;
                    progressDialog.Loaded += OpenFileProgressDialogLoaded;
                    // Blocks here until OpenFileProgressDialogLoaded closes the progress dialog.
                    progressDialog.ShowDialog();
                }
                else
                {
                    if (mainWindow.OpenFile(openFileDialog.FileName, this))
                        this.Close();
                }
            }
        }//SelectFileButtonClick

        async private void OpenFileProgressDialogLoaded(
            object sender,
            RoutedEventArgs e)
        {
            // Runs on the UI thread inside the Loaded event, so the progress dialog is already
            // showing during the load; it is closed whether or not the open succeeded, and only
            // success closes this window.
            bool opened = mainWindow.OpenFile(openFileDialog.FileName, progressDialog);
            progressDialog.Close();
            if (opened)
                this.Close();
        }//OpenFileProgressDialogLoaded

        private void updateMatrixButton_Click(object sender, RoutedEventArgs e)
        {        
        }
    }//class
}//namespace
