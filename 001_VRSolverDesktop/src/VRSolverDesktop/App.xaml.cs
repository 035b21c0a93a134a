using System;
using System.Windows;

namespace VRSolverDesktop
{
    public partial class App : Application
    {
        /// <summary>
        /// The text shown in the error window: the exception's message followed by those of its inner exceptions.
        /// </summary>
        internal static string GetErrorMessage(Exception ex)
        {
            string message = ex.Message;
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                message += "\n" + inner.Message;
            }
            return message;
        }
    }
}
