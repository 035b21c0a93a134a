/*
 * Writes a line of green or yellow text on black to the console and then restores the previous
 * colours. Any exception raised while writing is caught and dropped, so these calls never throw.
 */
using System;

namespace Gating {
	internal class ConsoleLog {
		internal static void WriteSuccess(string message) {
			WriteColored(ConsoleColor.Black, ConsoleColor.Green, message);
		}
		internal static void WriteWarning(string message) {
			WriteColored(ConsoleColor.Black, ConsoleColor.Yellow, message);
		}
		private static void WriteColored(ConsoleColor background, ConsoleColor foreground, string message) {
			try {
				ConsoleColor oldBackground = Console.BackgroundColor;
				ConsoleColor oldForeground = Console.ForegroundColor;
				Console.BackgroundColor = background;
				Console.ForegroundColor = foreground;
				Console.WriteLine(message);
				Console.BackgroundColor = oldBackground;
				Console.ForegroundColor = oldForeground;
			}
			catch { }
		}
	}
}
