using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Branonor.KronoDesk.Service.Common
{
	/// <summary>
	/// Writes the service's log to the console, a line each with its time and level; method entries and exits go to the trace listeners.
	/// </summary>
	public static class EvtLogger
	{
		public static void Enter([CallerMemberName] string method = "")
		{
			Trace.WriteLine("Enter " + method);
		}

		public static void Exit([CallerMemberName] string method = "")
		{
			Trace.WriteLine("Exit " + method);
		}

		public static void Info(string text)
		{
			write("INFO", null, text);
		}

		public static void Warning(Exception ex, string text)
		{
			write("WARNING", ex, text);
		}

		public static void Error(Exception ex, string text)
		{
			write("ERROR", ex, text);
		}

		static void write(string level, Exception ex, string text)
		{
			Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {text}" + (ex == null ? "" : $" ({ex.GetType().Name}: {ex.Message})"));
		}
	}
}
