/*
 * Holds display options and edits them through a combo box of number formats and a sort checkbox.
 * Edited values reach the fields only on OK, through SaveOptions; Cancel reloads the controls from
 * those fields, discarding unconfirmed edits. Closing only hides the window, so the fields persist
 * between showings. FormatNumber renders a value with the saved format's pattern in the invariant
 * culture.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

using BruTile.Predefined;

namespace VRSolverDesktop.Windows
{
    public partial class OptionsDialog: Window
    {
        internal String FormatNumber(Double value)
        {
            // Column 1 of the chosen row is the pattern; with index 2 saved, 1234.5678 becomes
            // "1,234.57" whatever the user's locale.
            return value.ToString(NumberFormats[NumberFormatSelectedIndex, 1], CultureInfo.InvariantCulture);
        }

        internal const Int32 OK = 0, CANCEL = 1;
        internal Int32 Result;

        internal bool SortResourcesByID;
        internal Currency Currency;
        internal String UserAgent;
        internal bool LookupActualRoutesOnSolutionLoad;
        internal KnownTileSource CurrentMap;
        
        private KnownTileSource[] maps;
        /// <summary>
        /// Each row pairs the combo box label (column 0) with its format pattern (column 1), and
        /// row order matches the combo box indices.
        /// </summary>
        private String[,] NumberFormats;
        private Int32 NumberFormatSelectedIndex;

        public OptionsDialog()
        {
            InitializeComponent();
            NumberFormats = new String[,]
            {
                { "1,234.5678 (as precise as needed)", MainWindow.CustomNumberFormat },
                { "1,235 (whole numbers)", "#,##0" },
                { "1,234.57 (two decimals)", "#,##0.00" },
                { "1234.5678 (plain)", "0.#######" },
            };
            for (int i = 0; i < NumberFormats.GetLength(0); i++)
            {
                labelsComboBox.Items.Add(NumberFormats[i, 0]);
            }
            SetCurrentValues();
            Closing += new System.ComponentModel.CancelEventHandler(Dialog_Closing);
            Loaded += new RoutedEventHandler(Dialog_Loaded);
        }//ctor

        private void SetCurrentValues()
        {
            // The index starts at 0, so the first format is shown selected until OK saves another
            // choice.
            labelsComboBox.SelectedIndex = NumberFormatSelectedIndex;
            sortResourcesCheckBox.IsChecked = SortResourcesByID;
        }

        private void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
        }


        private void Dialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;
        }//Dialog_Closing


        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            Result = CANCEL;
            SetCurrentValues();
            this.Close();
        }//cancelButton_Click


        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            Result = OK;
            SaveOptions();
            this.Close();

        }//okButton_Click


        private void SaveOptions()
        {
            // From here on FormatNumber uses the row at this index.
            NumberFormatSelectedIndex = labelsComboBox.SelectedIndex;
            SortResourcesByID = sortResourcesCheckBox.IsChecked.Value;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HelperFunctions.HideMinMaxCloseButtons(this);
        }
    }//class
}//namespace
