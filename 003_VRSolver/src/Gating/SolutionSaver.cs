/*
 * Writes a solution as plain text. The text has four header lines (instance name, authors, date,
 * reference), a "Solution" line, then one "Route <resource ID> :" line per route that holds more
 * than breaks. Each route line lists the job part ID of every node after the head except the end
 * node itself. The file and byte-array overloads both open a TextWriter and pass it to the same
 * writer method, which Solution.Load reads back.
 */
using System;
using System.IO;
using System.Linq;
using VRSolver;

namespace Gating
{
	internal class SolutionSaver
	{
		internal static void SaveSolution(Solution sol, string solutionFileName, string problemFileName)
		{
			// The date text is formatted "dd MMMM yyyy" with the current culture, so month names
			// follow that culture.
			SaveSolution(sol, solutionFileName, problemFileName, " ", DateTime.Now.ToString("dd MMMM yyyy"), " ");
		}

		internal static void SaveSolution(Solution sol, string solutionFileName, string problemFileName, string authors, string date, string reference)
		{
			// A null or empty problem name becomes a single space, so the header line still has a
			// value.
			if (string.IsNullOrEmpty(problemFileName))
			{
				problemFileName = " ";
			}
			using (StreamWriter streamWriter = File.CreateText(solutionFileName))
			{
				SaveSolution(sol, streamWriter, problemFileName, authors, date, reference);
			}
		}

		internal static void SaveSolution(Solution sol, TextWriter tw, string oName, string authors, string date, string reference)
		{
			tw.WriteLine("Instance name : " + oName);
			tw.WriteLine("Authors       : " + authors);
			tw.WriteLine("Date          : " + date);
			tw.WriteLine("Reference     : " + reference);
			tw.WriteLine("Solution");
			foreach (RouteBuilder route in sol.Routes)
			{
				if (!route.HasOnlyBreaks())
				{
					tw.Write("Route " + route.VehicleResource.ID + " :");
					// The walk continues past the end node to null, so nodes placed after the end
					// node are written too.
					for (RouteNode routeStop = route.HeadNode.Next; routeStop != null; routeStop = routeStop.Next)
					{
						if (routeStop != route.EndNode)
						{
							tw.Write(" " + routeStop.JobPart.ID);
						}
					}
					tw.WriteLine("");
				}
			}
		}

		internal static byte[] SaveSolution(Solution sol, string oName)
		{
			MemoryStream memoryStream = new MemoryStream();
			TextWriter textWriter = new StreamWriter(memoryStream);
			SaveSolution(sol, textWriter, oName, " ", DateTime.Now.ToString("dd MMMM yyyy"), " ");
			// The writer buffers text, so it is flushed before ToArray copies the stream's bytes.
			textWriter.Flush();
			memoryStream.Flush();
			return memoryStream.ToArray();
		}
	}
}
