/*
 * Wraps the shared crash reporter. The constructor enables it. HasPendingCrashReport asks whether
 * a report from an earlier run exists. PendingCrashReport copies that report into a managed byte
 * array and then purges it, so the report can be read only once. Load failures are logged and
 * emitted as internal exceptions instead of being thrown.
 */
using System;
using System.Runtime.InteropServices;
using Foundation;
using PLCrashReporter;

namespace Xamarin.InsightsCore
{
	internal class PLCrashReporterHandler
	{
		private readonly PLCrashReporter.PLCrashReporter crashReporter;

		public bool HasPendingCrashReport
		{
			get
			{
				return crashReporter.HasPendingCrashReport;
			}
		}

		public byte[] PendingCrashReport
		{
			get
			{
				NSError pendingError;
				var crashData = crashReporter.LoadPendingCrashReportDataAndReturnError(out pendingError);

				byte[] rawReport = null;
				// A non-null error whose code is zero is treated as success.
				if (pendingError != null && pendingError.Code != 0)
				{
					Device.PlatformServices.LogDebug("Could not load crash report: " + pendingError);
					Device.PlatformServices.EmitInternalException (new PLCrashReporterReadDataException(pendingError), false);
					return null;
				}
				if (crashData.Bytes == IntPtr.Zero)
				{
					var exception = new Exception ("Got pending crash report but crashData.Bytes is zero");
					exception.Data ["crashData"] = crashData;
					Device.PlatformServices.EmitInternalException (exception, false);
					return null;
				}
				try {
					rawReport = new byte[crashData.Length];
					// Convert.ToInt32 throws OverflowException for lengths above int.MaxValue.
					// That lands in the catch, which tags the exception with the NSData and emits
					// it.
					Marshal.Copy (crashData.Bytes, rawReport, 0, Convert.ToInt32 (crashData.Length));
				}
				catch(Exception ex) {
					ex.Data ["crashData"] = crashData;
					Device.PlatformServices.EmitInternalException (ex, false);
				}

				// Purging runs after the copy attempt whatever its outcome, removing the report
				// from the reporter's store.
				crashReporter.PurgePendingCrashReportAndReturnError(ref pendingError);
				return rawReport;
			}
		}

		public PLCrashReporterHandler()
		{
			crashReporter = PLCrashReporter.PLCrashReporter.SharedReporter;
			// Enabling runs inside HookSignalHandling, which puts back the SIGFPE, SIGBUS and
			// SIGSEGV handlers that were installed before. Any handlers the reporter installs for
			// those three signals are therefore replaced by the earlier ones afterwards.
			SignalHelper.HookSignalHandling( () => {
					NSError error;
					crashReporter.EnableCrashReporterAndReturnError(out error);

					if (error != null && error.Code != 0)
						Device.PlatformServices.LogDebug("Could not connect to pl crash reporter: " + error.Description);
			});
		}
	}
}
