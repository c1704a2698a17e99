// Stand-in for the PLCrashReporter binding: once enabled, it records an unhandled exception's
// text as the pending report in its own folder, Library/PLCrashReporter of the app's home.
// Not a rebuild of the native crash reporter: it catches no signals.
using System;
using System.IO;
using Foundation;

namespace PLCrashReporter
{
	public class PLCrashReporter : NSObject
	{
		private bool enabled;

		public static PLCrashReporter SharedReporter { get; } = new PLCrashReporter();

		private static string ReportPath
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "PLCrashReporter", "live_report.plcrash"); }
		}

		public bool HasPendingCrashReport
		{
			get { return File.Exists(ReportPath); }
		}

		public bool EnableCrashReporterAndReturnError(out NSError error)
		{
			error = null;
			lock (this)
			{
				if (!enabled)
				{
					enabled = true;
					AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
					{
						Directory.CreateDirectory(Path.GetDirectoryName(ReportPath));
						File.WriteAllText(ReportPath, args.ExceptionObject.ToString());
					};
				}
			}
			return true;
		}

		public NSData LoadPendingCrashReportDataAndReturnError(out NSError error)
		{
			error = null;
			try
			{
				return NSData.FromArray(File.ReadAllBytes(ReportPath));
			}
			catch (Exception e)
			{
				error = new NSError(1, e.Message);
				return null;
			}
		}

		public bool PurgePendingCrashReportAndReturnError(ref NSError error)
		{
			File.Delete(ReportPath);
			return true;
		}
	}
}
