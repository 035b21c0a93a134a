using System.IO;
using System.Windows;
using VRSolverDesktop.Windows;

namespace VRSolverDesktop
{
    internal class ExcelLoader2
    {
        /// <summary>
        /// Tells the owner and returns true when the Excel file cannot be written: it is missing or another program holds it.
        /// </summary>
        internal static bool IsFileLockedOrNotExists(string fileName, Window owner)
        {
            FileInfo file = new FileInfo(fileName);
            if (file.Exists && !HelperFunctions.IsFileLocked(file))
            {
                return false;
            }
            MessageWindow win = new MessageWindow(new string[] { "OK" }, 0, 0)
            {
                Title = "Error",
                textBox = { Text = file.Exists ? "The file " + fileName + " is in use by another program.\n\nClose it and try again." : "The file " + fileName + " does not exist." },
                Owner = owner
            };
            win.ShowDialog();
            return true;
        }
    }
}
