/*
 * Builds the display data for one solver solution and supplies the text helpers used in reports,
 * labels and tooltips. UISolution wraps each problem resource in a UIResource whose Index is its
 * display position. It also picks a translucent colour and an opaque frozen brush for every job
 * and every resource. Util turns solver results, resources, job parts and durations into short
 * strings, mostly joined with plain concatenation. The time and duration helpers work in whole
 * minutes or HHmm clock text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media;
using VRSolver;
using System.Globalization;

namespace VRSolverDesktop
{
    class UISolution
    {
        /// <summary>
        /// The wrapped solution; every colour and resource array below is sized from its Problem.
        /// </summary>
        internal Solution Solution;
        /// <summary>
        /// Resources in display order. Each entry's Index equals its position in this array,
        /// whether or not the array was sorted.
        /// </summary>
        internal UIResource[] IndexedResources;

        /// <summary>
        /// One colour per job, indexed like Problem.Jobs, with alpha 160.
        /// </summary>
        internal Color[] JobColors = null;
        internal Color[] ResourceColors = null;
        /// <summary>
        /// Opaque versions of ResourceColors, frozen so they cannot be modified once built.
        /// </summary>
        internal Brush[] ResourceBrushes = null;
        internal Brush[] JobBrushes = null;

        /// <summary>
        /// Colours and brushes are built once here. Rebuilding the object is the way to pick up a
        /// changed problem.
        /// </summary>
        internal UISolution(Solution solution, bool sortResources)
        {
            // The fixed seed gives the same sequence on every run, so a given problem gets the
            // same random colours each time it is loaded.
            Random rand = new Random(8);
            Solution = solution;
            IndexedResources = new UIResource[solution.Problem.Resources.Length];
            for (int i = 0; i < IndexedResources.Length; i++)
                IndexedResources[i] = new UIResource(solution.Problem.Resources[i]) { Index = i };

            if (sortResources)
            {
                // Orders resources by their report ID using string CompareTo. Index is then
                // rewritten so it gives the sorted position, not the problem position.
                Array.Sort(IndexedResources, delegate (UIResource x, UIResource y) { return MainWindow.GetReportID(x.Resource).CompareTo(MainWindow.GetReportID(y.Resource)); }); 
                for (int i = 0; i < IndexedResources.Length; i++)
                    IndexedResources[i].Index = i;
            }

            JobColors = new Color[Solution.Problem.Jobs.Length];
            for (int i = 0; i < Solution.Problem.Jobs.Length; i++)
            {
                // Next(0, 255) excludes its upper bound, so each channel lies in 0–254.
                JobColors[i] = Color.FromArgb((byte)160, (byte)rand.Next(0, 255), (byte)rand.Next(0, 255), (byte)rand.Next(0, 255));
            }
            JobBrushes = new Brush[Solution.Problem.Jobs.Length];
            for (int i = 0; i < JobBrushes.Length; i++)
            {
                var c = JobColors[i];
                // The brush copies the job's RGB but forces alpha to 255, so bars and text drawn
                // with it are opaque.
                JobBrushes[i] = new SolidColorBrush(Color.FromArgb((byte)255, (byte)c.R, (byte)c.G, (byte)c.B));
                // Freezing makes the brush immutable, which lets WPF share it and use it across
                // threads.
                JobBrushes[i].Freeze();
            }


            // A fixed palette of 14 colours used for the first resources.
            Color[] someColors = 
                {
                MediaColorFromHtml("#A0310D56"), MediaColorFromHtml("#A009A937"), MediaColorFromHtml("#A0767C8A"),
                MediaColorFromHtml("#A0B88D0C"), MediaColorFromHtml("#A058A787"), MediaColorFromHtml("#A05164A3"),
                MediaColorFromHtml("#A0C70C27"), MediaColorFromHtml("#A02C36CA"), MediaColorFromHtml("#A056171A"),
                MediaColorFromHtml("#A00A5844"), MediaColorFromHtml("#A0B2E25D"), MediaColorFromHtml("#A018589C"),
                MediaColorFromHtml("#A0106681"), MediaColorFromHtml("#A0B90E1D")
                };

            ResourceColors = new Color[Solution.Problem.Resources.Length];
            // Copies at most 14 palette entries. With fewer resources, only as many as fit are
            // copied.
            Array.Copy(someColors, ResourceColors, Math.Min(ResourceColors.Length, someColors.Length));

            // Starts after the palette, so resources from position 14 onward get random colours.
            // With 14 or fewer resources this loop does not run.
            for (int i = someColors.Length; i < Solution.Problem.Resources.Length; i++)
            {
                ResourceColors[i] = Color.FromArgb((byte)160, (byte)rand.Next(0, 255), (byte)rand.Next(0, 255), (byte)rand.Next(0, 255));
            }
            ResourceBrushes = new Brush[Solution.Problem.Resources.Length];
            for (int i = 0; i < ResourceBrushes.Length; i++)
            {
                var c = ResourceColors[i];
                ResourceBrushes[i] = new SolidColorBrush(Color.FromArgb((byte)255, (byte)c.R, (byte)c.G, (byte)c.B));
                ResourceBrushes[i].Freeze();
            }

        }
        /// <summary>
        /// Parses a colour string such as "#AARRGGBB". Any parse failure returns White instead of
        /// throwing.
        /// </summary>
        internal static Color MediaColorFromHtml(string htmlColor)
        {
            try
            {
                return (Color)ColorConverter.ConvertFromString(htmlColor);
            }
            catch (Exception)
            {
                return Colors.White;
            }
        }


    }


    /// <summary>
    /// Pairs a solver Resource with its display position in UISolution.IndexedResources.
    /// </summary>
    class UIResource
    {
        internal Resource Resource;
        internal UIResource(Resource r)
        {
            Resource = r;
        }
        internal int Index { get; set; }
    }

    class Util
    {
        /// <summary>
        /// Returns fractional minutes. Callers that cast to int truncate the fraction, so 90.9
        /// becomes 90.
        /// </summary>
        internal static double TicksToMinutes(TimeSpan ts)
        {
            return ts.TotalMinutes;
        }
        /// <summary>
        /// Example: i = 3 gives "r3 (resource &lt;id&gt;, capacity ..., weight ...)".
        /// </summary>
        internal static string GetRouteDesc(Resource res, int i)
        {
            return "r" + i.ToString() + " (" + GetResourceDesc(res) + ")";
        }

        internal static string GetResourceDesc(Resource res)
        {
            return "resource " + MainWindow.GetReportID(res) + ", capacity " + GetLoadStr(res.MaxLoad) + ", weight " + res.UseCost.ToString();
        }
        /// <summary>
        /// start must be a UTC time, because elapsed time is measured against DateTime.UtcNow.
        /// </summary>
        internal static string CreateSolverSummary(Solver solver, Solution solution, DateTime start)
        {
            StringBuilder sb = new StringBuilder("Solver finished");
            TimeSpan ts = DateTime.UtcNow - start;
            // The user stop flag is checked first. A run that was stopped after passing its time
            // limit is still reported as stopped by the user.
            if (solver.Stop)
                sb.AppendLine(" (stopped by user)");
            else if (solver.MaximumSolveTime <= ts)
                sb.AppendLine(" (time limit reached)");
            else
                sb.AppendLine();

            sb.AppendLine("----------------------------------------------------" + Environment.NewLine +
                      "Best solution : " + GetSolutionDesc(solution) + Environment.NewLine +
                      "----------------------------------------------------");
            double evalPerSec = 0.0;
            double totSeconds = ts.TotalSeconds;
            // Guards against dividing by zero when no measurable time has passed.
            if (totSeconds > 0.0)
                evalPerSec = (double)solver.TotalSolutionsGenerated / totSeconds;

            sb.Append("Solutions created : ");
            sb.AppendLine(solver.TotalSolutionsGenerated.ToString("#,#", CultureInfo.InvariantCulture));

            sb.Append("Time elapsed : ");
            // Zero days, hours and minutes are left out, but seconds are always printed. For
            // example, 1 h 0 min 5 s gives "1 hours, 5 seconds".
            if (ts.Days != 0)
                sb.Append(ts.Days.ToString() + " days, ");
            if (ts.Hours != 0)
                sb.Append(ts.Hours.ToString() + " hours, ");
            if (ts.Minutes != 0)
                sb.Append(ts.Minutes.ToString() + " minutes, ");
            sb.Append(ts.Seconds.ToString() + " seconds" + Environment.NewLine);
            sb.Append("Solutions/sec : ");
            // "#,#" rounds to a whole number with grouping, so 12345.6 prints as "12,346".
            sb.AppendLine(evalPerSec.ToString("#,#", CultureInfo.InvariantCulture));

            sb.AppendLine();

            sb.Append("Objective val : ");  
            sb.AppendLine(solution.ObjectiveFunctionValue.ToString("G", CultureInfo.InvariantCulture));

            return sb.ToString();
        }

        /// <summary>
        /// Each figure goes on its own indented line, after the "Best solution :" header. Duty is
        /// the total work time in minutes with two decimals.
        /// </summary>
        private static string GetSolutionDesc(Solution solution)
        {

            return "\n       " + solution.ResourcesUsedCount.ToString() + " resources " +
                        "\n       " + solution.TotalDistance.ToString("0.00", CultureInfo.InvariantCulture) + " dist " +
                        "\n       " + solution.TotalWorkTime.TotalMinutes.ToString("0.00", CultureInfo.InvariantCulture) + " duty " +
                        "\n       " + solution.JobsNotAssignedCount.ToString() + " jobs not assigned";
        }

        /// <summary>
        /// Joins entries as "key:value", separated by commas with none after the last. The counter
        /// finds the last entry. An empty dictionary gives "". Values use the current culture's
        /// number format.
        /// </summary>
        internal static string GetLoadStr(Dictionary<string, double> currentLoad)
        {
            StringBuilder sb = new StringBuilder();
            int counter = 0;
            foreach (KeyValuePair<string, double> kvp in currentLoad)
            {
                if (++counter == currentLoad.Count)
                    sb.Append(kvp.Key + ":" + kvp.Value.ToString());
                else
                    sb.Append(kvp.Key + ":" + kvp.Value.ToString() + ",");
            }
            return sb.ToString();
        }
        internal static string GetJobPartDescription(JobPart jobpart)
        {
            string os = jobpart.WindowOpen.ToString("dd-MM-yyyy HH:mm");
            string cs = jobpart.WindowClose.ToString("dd-MM-yyyy HH:mm");
            // A job part with no location shows as -1, which the "000" format prints as "-001".
            int locIdx = jobpart.Loc == null ? -1 : jobpart.Loc.Index;
            return "(" + jobpart.ID + ") Loc:" + locIdx.ToString("000") + " " + os + "-" + cs + " [" + GetDurationLabel((int)TicksToMinutes(jobpart.JobTime)) + ", " + GetLoadStr(jobpart.LoadChange) + "]";
        }
        /// <summary>
        /// Formats whole minutes. For example, 125 gives "2h05", 120 gives "2h", 600 gives "10h"
        /// and 45 gives "45" (no hour part under an hour).
        /// </summary>
        internal static string GetDurationLabel(int totMins)
        {

            int hours = totMins / 60;
            int minutes = totMins % 60;
            if (hours > 0)
            {
                if (minutes > 0)
                    if (minutes < 10)
                        return hours.ToString() + "h0" + minutes.ToString();
                    else
                        return hours.ToString() + "h" + minutes.ToString();
                else
                    return hours.ToString() + "h";
            }
            else
                return minutes.ToString();
        }

        /// <summary>
        /// The cast applies to totMins before the division, so hours come from integer division.
        /// Example: 135.5 gives "2h15.5" and 7.5 gives "7.5".
        /// </summary>
        internal static string GetDurationLabel3(double totMins)
        {

            int hours = (int)totMins / 60;
            double minutes = totMins % 60;
            if (hours > 0)
                return hours.ToString() + "h" + minutes.ToString("00.0");
            else
                return minutes.ToString("0.0");
        }

        internal static string GetDurationLabel2(int totMins)
        {
            return GetDurationLabel(totMins);
        }
        internal static string GetNodeID(RouteItem node)
        {
            return GetTwoCharacterID(MainWindow.GetReportID(node.JobPart));
        }

        /// <summary>
        /// Example: null or "" gives "-", "A" gives "A" and "J17" gives "J1".
        /// </summary>
        internal static string GetTwoCharacterID(string str)
        {
            if (string.IsNullOrEmpty(str))
                return "-";
            if (str.Length == 1)
                return str;
            return str.Substring(0, 2);
        }
        /// <summary>
        /// Treats ticks as a DateTime and prints the 24-hour clock without a separator, so 14:05
        /// gives "1405".
        /// </summary>
        internal static string GetTime(long ticks)
        {
            return new DateTime(ticks).ToString("HHmm");
        }

        internal static string GetJobPartInfo(JobPart jobPart, int PartIndex)
        {
            string os = jobPart.WindowOpen.ToString("HHmm");
            string cs = jobPart.WindowClose.ToString("HHmm");
            string partLabel = "(" + PartIndex.ToString() + ")";
            string jobID = MainWindow.GetReportID(jobPart);
            // Adds a note when the part is scheduled at the end location with no location of its
            // own. It also appends the part's label after a comma when one is set.
            return jobID + ", " + os + "-" + cs + " [" + GetDurationLabel((int)TicksToMinutes(jobPart.JobTime)) + ", " + GetLoadStr(jobPart.LoadChange) + ", " + partLabel + "]" + (jobPart.Position == JobPart.RoutePosition.AfterEndNoLocation ? " (Schedule at end location)" : "") + (String.IsNullOrEmpty(jobPart.Label) ? "" : ", " + jobPart.Label);
        }
        internal static string GetToolTip(JobPart jobPart, int PartIndex)
        {
            return GetJobPartInfo(jobPart, PartIndex);
        }
    }
}
