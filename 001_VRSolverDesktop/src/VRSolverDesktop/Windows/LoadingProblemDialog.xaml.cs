/*
 * Loads a problem or a saved solution from a file while this dialog is shown, then closes itself.
 * ProblemLoaded records whether loading worked. A file whose first line starts with "Instance" is
 * treated as a solution and is paired with its instance file. Any other file is parsed as an
 * instance and given an empty Solution. Parsing runs on the thread pool, and the results are
 * passed to MainWindow after each await.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using VRSolver;
using System.Windows.Controls;
using ProblemLoader;


namespace VRSolverDesktop.Windows
{
    /// <summary>
    /// Interaction logic for LoadingProblemDialog.xaml
    /// </summary>
    public partial class LoadingProblemDialog : Window
    {
        internal bool ProblemLoaded = false;
        internal string filePath;
        private MainWindow mainWindow;
        private Window parent;
        public LoadingProblemDialog(string filePath, MainWindow mainWindow, Window parent)
        {
            this.InitializeComponent();
            this.mainWindow = mainWindow;
            this.parent = parent;
            this.filePath = filePath;


            Loaded += OpenFileProgressDialogLoaded;
        }

        /// <summary>
        /// Starts loading only once the window has been shown. Close runs after the await, which
        /// resumes on the UI thread.
        /// </summary>
        private async void OpenFileProgressDialogLoaded(object sender, RoutedEventArgs e)
        {
            ProblemLoaded = await OpenFileAsync();
            Close();
        }

        private async Task<bool> OpenFileAsync()
        {
            ProblemLoader.ProblemLoader loader = null;
            // A missing file returns false with no error message.
            if (!File.Exists(filePath))
                return false;
            try
            {
                Solution solution = null;

                FileInfo f = new FileInfo(filePath);
                bool isSolutionFile = false;
                string fl = null;
                using (StreamReader sr = new StreamReader(filePath))
                {
                    fl = sr.ReadLine();
                    sr.Close();
                    // Only the first line is read to decide the file type. An empty file counts as
                    // an instance file.
                    isSolutionFile = fl != null && fl.StartsWith("Instance");
                }

                string instanceFileName = null;
                if (isSolutionFile)
                {
                    // "Instance : c101.txt" splits into "Instance " and " c101.txt", and the
                    // second part, trimmed, is the instance file name.
                    var ss = fl.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (ss.Length > 1)
                        instanceFileName = ss[1].Trim();
                }


                loader = new ProblemLoader.ProblemLoader();

                if (isSolutionFile)   //if we opened a solution
                {
                    if (instanceFileName != null)
                    {
                        // Looks for the named instance beside the solution file first. If it is
                        // not there, the name is used as given.
                        var instanceFilePath = Path.GetDirectoryName(filePath) + "\\" + instanceFileName;
                        if (!File.Exists(instanceFilePath))
                            instanceFilePath = instanceFileName;
                        FileInfo f2 = new FileInfo(instanceFilePath);
                        ExcelLoader2 dataloader = null;

                        solution = await Task.Run(()=> { 
                            return loader.LoadSolution(instanceFilePath, filePath); 
                        });
                        mainWindow.lastLoadedProblem = new LoadedProblem(instanceFilePath, dataloader);
                    }
                    else
                    {
                        //try the data folder
                        var f2p = Path.GetFileName(filePath);
                        var f3p = f2p.Substring(0, f2p.IndexOf("."));
                        // Example: "data\sol\c101.sol" gives "c101", so "data\sol\..\c101.txt" is
                        // tried first, then "..\C101.txt". A file name with no '.' makes Substring
                        // throw, and the error is reported by the catch below.
                        var instanceFilePath = Path.GetDirectoryName(filePath) + "\\..\\" + f3p + ".txt";  
                        if (!File.Exists(instanceFilePath))
                            instanceFilePath = Path.GetDirectoryName(filePath) + "\\..\\" + f3p.ToUpperInvariant() + ".txt";


                        solution = await Task.Run(() => {
                            return loader.LoadSolution(instanceFilePath, filePath);
                        });

                        mainWindow.lastLoadedProblem = new LoadedProblem(instanceFilePath, null);
                    }
                }
                else
                {
                    var someProblem = await Task.Run(() => {
                        return loader.LoadInstance(filePath);
                    } );
                    // A plain instance is shown as an empty Solution built from the loaded
                    // problem.
                    solution = new Solution(someProblem);
                    mainWindow.lastLoadedProblem = new LoadedProblem(filePath, null);
                }

                mainWindow.Title = "VRSolverDesktop : " + Path.GetFileName(filePath);
                // MainWindow is updated only after the load succeeds. A failure leaves its title
                // and solution unchanged.
                mainWindow.LoadSolution(solution, true);

            }
            catch (Exception ex)
            {
                // Every load or parse error ends here. The message box is owned by the parent
                // window, and the method returns false.
                MessageWindow win = new MessageWindow(new string[] { "OK" }, 0, 0)
                {
                    Title = "Error",
                    textBox = { Text = "Unable to open file.\n\n" + App.GetErrorMessage(ex) },
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = true,
                    Owner = parent
                };
                win.ShowDialog();
                return false;
            }
            return true;
        }



        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HelperFunctions.HideMinMaxCloseButtons(this);
        }


    }
}
