using System;
using System.Windows;
using System.Windows.Controls;

namespace VRSolverDesktop.Windows
{
    public partial class MessageWindow: Window
    {
        internal String Result = String.Empty;

        internal MessageWindow(string[] buttons, int defaultButton = 0, int cancelButton = 0)
        {
            InitializeComponent();
            for (int i = buttons.Length - 1; i >= 0; --i)
            {
                var b = new Button();

                //tell button if it is the default button or the cancel button
                if (i == defaultButton)
                    b.IsDefault = true;
                if (i == cancelButton)
                    b.IsCancel = true;

                //add event handler to button
                b.Click += new RoutedEventHandler(button_Click);

                //configuring generic button attributes
                b.Content = buttons[i];
                b.Height = 23;
                b.Width = 75;
                b.Margin = new Thickness(2, 4, 2, 4);

                //add button to window
                stackPanel.Children.Add(b);
            }//for
        }//ctor


        // Button handler for the custom dialog
        private void button_Click(object sender, RoutedEventArgs e)
        {
            Result = (String)((Button)sender).Content;
            this.Close();
        }//button_Click

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HelperFunctions.HideMinMaxCloseButtons(this);
        }
    }//class
}//namespace
