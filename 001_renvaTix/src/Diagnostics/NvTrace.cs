using System;
using System.Diagnostics;

namespace renvaTix.Diagnostics
{
	/// <summary>
	/// Writes the application's messages to System.Diagnostics.Trace, the severity as category.
	/// </summary>
	public class NvTrace
	{
		public static void WriteInfo(string format, params object[] args)
		{
			Trace.WriteLine(String.Format(format, args), NvLogSeverity.Info.ToString());
		}

		public static void WriteExceptionWithStackTrace(Exception ex, string message)
		{
			Trace.WriteLine(message + "\n" + ex.ToString(), NvLogSeverity.Error.ToString());
		}
	}
}
