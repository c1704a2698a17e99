/*
 * Carries the NSError from a failed crash report load; its description becomes the message.
 */
using System;
using Foundation;

namespace Xamarin.InsightsCore
{
	internal class PLCrashReporterReadDataException : Exception {
		public NSError Error;

		public PLCrashReporterReadDataException(NSError error) : base(error.Description)
		{
			Error = error;
		}
	}
}
