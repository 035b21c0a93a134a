/*
 * Declares two enums, distance units (kilometres, miles) and currencies (pounds, dollars, euros),
 * with implicit values counting up from zero.
 */
using Microsoft.Win32;
using NetTopologySuite.Geometries;
using System.Net.Http;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Controls;
using VRSolver;
using VRSolverDesktop.Windows;


namespace VRSolverDesktop.Windows
{
    enum DistanceUnit
    {               
        Km,         
        Miles,      
    }
    enum Currency
    {               
        GBP,        
        USD,        
        EUR,        
    }
}
