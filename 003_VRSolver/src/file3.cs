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
			string text = " ";
			string text2 = DateTime.Now.ToString("dd MMMM yyyy");
			string text3 = " ";
			SaveSolution(sol, solutionFileName, problemFileName, text, text2, text3);
		}

		internal static void SaveSolution(Solution sol, string solutionFileName, string problemFileName, string authors, string date, string reference)
		{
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
			RouteBuilder[] array = sol._routes;
			foreach (RouteBuilder route in array)
			{
				if (!route.HasOnlyBreaks())
				{
					string iD = route.VehicleResource.ID;
					tw.Write("Route " + iD + " :");
					for (RouteNode routeStop = route.HeadNode.Previous; routeStop != null; routeStop = routeStop.Previous)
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
			textWriter.Flush();
			memoryStream.Flush();
			return memoryStream.ToArray();
		}
	}
}
