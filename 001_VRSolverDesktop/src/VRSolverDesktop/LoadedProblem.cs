/*
 * Pairs a problem file path with an ExcelLoader2 instance in one object; the constructor only
 * stores both fields.
 */
using ProblemLoader;

namespace VRSolverDesktop
{
    class LoadedProblem
    {
        internal string problemFilePath;
        internal ExcelLoader2 excelloader;

        internal LoadedProblem(string problemFilePath, ExcelLoader2 excelloader)
        {
            this.problemFilePath = problemFilePath;
            this.excelloader = excelloader;
        }
    }
}
