/*
 * Shows elapsed time while a solver thread runs and lets the user ask it to stop. A one-second
 * DispatcherTimer refreshes the label from a Stopwatch started in the constructor; StopTimer halts
 * both, after which ticks no longer change the label. The stop button sets Stopped, disables
 * itself and calls AbortSolving on the thread passed in.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VRSolverDesktop.Windows
{
    public partial class SolvingWindow: Window
    {
        private Boolean stopped = false;

        internal SolverThread solverThread { get; }

        private Stopwatch stopWatch;
        private DispatcherTimer timerMain;

        internal SolvingWindow(SolverThread solverThread)
        {
            InitializeComponent();
            this.solverThread = solverThread;
            stopWatch = new Stopwatch();
            timerMain = new DispatcherTimer();
            timerMain.Tick += new EventHandler(dispatcherTimer_Tick);
            timerMain.Interval = new TimeSpan(0, 0, 0, 1, 0);

            timerMain.Start();
            stopWatch.Start();
       }//ctor

        internal void StopTimer()
        {
            timerMain.Stop();
            stopWatch.Stop();
        }//StopTimer()

        private void dispatcherTimer_Tick(
            object sender,
            EventArgs e)
        {
            if (stopWatch.IsRunning)
            {
                TimeSpan ts = stopWatch.Elapsed;
               // Hours is only the hours component, so days are dropped; 3725 seconds shows
               // 01:02:05.
               label.Content = String.Format("{0:00}:{1:00}:{2:00}",
                    ts.Hours,
                    ts.Minutes,
                    ts.Seconds);
           }
        }//dispatcherTimer_Tick

        internal bool Stopped
        {
            get { return stopped; }
            set { stopped = value; }
        }

        private void stopButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            this.Stopped = true;
            SolverStatus.Text = "Solver finishing...";
            // Disabling the button keeps repeated clicks from calling AbortSolving again.
            stopButton.IsEnabled = false;
            solverThread.AbortSolving();
        }//stopButton_Click

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            HelperFunctions.HideMinMaxCloseButtons(this);
        }
    }//class
}//namespace
