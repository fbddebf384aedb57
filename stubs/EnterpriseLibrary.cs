// Stand-in for Microsoft Enterprise Library (Logging and Exception Handling blocks), which NuGet does not serve:
// only the members that the service calls. Log entries go to System.Diagnostics.Trace, whose listeners the host's
// App.config names.
using System;
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
	public static class Logger
	{
		public static void Write(object message, string category)
		{
			Trace.WriteLine(message, category);
		}
	}
}

namespace Microsoft.Practices.EnterpriseLibrary.ExceptionHandling
{
	public static class ExceptionPolicy
	{
		/// <summary>Logs the exception under the policy's name and asks for a rethrow, as a NotifyRethrow policy does.</summary>
		public static bool HandleException(Exception exceptionToHandle, string policyName)
		{
			Logging.Logger.Write(exceptionToHandle, policyName);
			return true;
		}
	}
}
