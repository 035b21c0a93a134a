/*
 * Exposes the library version string as a COM-visible constant.
 */
using System;
using System.Runtime.InteropServices;

namespace VRSolver
{
    #region Attributes
    [ComVisible(true)]
    #endregion
	public class VersionInfo
	{
        public const string Version = "1.14.0";
    }
}
