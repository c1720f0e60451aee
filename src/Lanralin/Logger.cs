/*
 * Prints one console line per call: the local time to the millisecond, the level, then the message
 * built by string.Format from the format and its arguments.
 */
using System;

namespace Lanralin
{
	/// <summary>
	/// Writes each formatted line to the console after its level.
	/// </summary>
	public static class Logger
	{
		public static void WriteInfo(string fmt, params object[] args) { Write("INFO", fmt, args); }
		public static void WriteWarning(string fmt, params object[] args) { Write("WARNING", fmt, args); }
		public static void WriteError(string fmt, params object[] args) { Write("ERROR", fmt, args); }
		public static void WriteVerbose(string fmt, params object[] args) { Write("VERBOSE", fmt, args); }
		/// <summary>
		/// The exception is passed as an argument to "{0}", not used as the format, so braces in
		/// its text are not read as placeholders.
		/// </summary>
		public static void WriteException(Exception ex) { Write("EXCEPTION", "{0}", new object[] { ex }); }

		private static void Write(string level, string fmt, object[] args)
		{
			Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, string.Format(fmt, args));
		}
	}
}
