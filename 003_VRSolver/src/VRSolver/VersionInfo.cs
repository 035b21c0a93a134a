/*
 * Builds a Major.Minor.Build string from the running assembly's version on first read and caches
 * it in a static field for later reads.
 */
using System;

namespace VRSolver
{
    public class VersionInfo
    {
        private static string version;

        public static string Version
        {
            get
            {
                if (version == null)
                {
                    var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    version = v.Major + "." + v.Minor + "." + v.Build;
                }
                return version;
            }
        }
    }
}
