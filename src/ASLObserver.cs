/*
 * Collects the message text of every Apple System Log entry whose PID equals this process's ID, on
 * a thread-pool task. A query object is built, narrowed to that PID with an equality test, and
 * searched. Each result's Message value is appended as its own line, in the order the response
 * yields them. The response and then the query are freed, and the text is returned. With no
 * matching entry the task gives an empty string.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Reads this process's messages from the Apple System Log.
	/// </summary>
	internal static class ASLObserver
	{
		private const uint ASL_TYPE_QUERY = 1;
		private const uint ASL_QUERY_OP_EQUAL = 1;

		[DllImport("/usr/lib/libSystem.dylib")]
		private static extern IntPtr asl_new(uint type);

		[DllImport("/usr/lib/libSystem.dylib")]
		private static extern int asl_set_query(IntPtr msg, string key, string value, uint op);

		[DllImport("/usr/lib/libSystem.dylib")]
		private static extern IntPtr asl_search(IntPtr client, IntPtr query);

		[DllImport("/usr/lib/libSystem.dylib")]
		private static extern IntPtr aslresponse_next(IntPtr response);

		[DllImport("/usr/lib/libSystem.dylib")]
		private static extern IntPtr asl_get(IntPtr msg, string key);

		[DllImport("/usr/lib/libSystem.dylib")]
		private static extern void aslresponse_free(IntPtr response);

		[DllImport("/usr/lib/libSystem.dylib")]
		private static extern void asl_free(IntPtr msg);

		public static Task<string> gatherASLForThisProcess()
		{
			return Task.Run(() =>
			{
				var logs = new StringBuilder();
				var query = asl_new(ASL_TYPE_QUERY);
				asl_set_query(query, "PID", Process.GetCurrentProcess().Id.ToString(), ASL_QUERY_OP_EQUAL);
				// A zero client asks the search to open its own connection to the log.
				var response = asl_search(IntPtr.Zero, query);
				IntPtr msg;
				while ((msg = aslresponse_next(response)) != IntPtr.Zero)
				{
					// PtrToStringAnsi gives null for a message with no Message key, and
					// AppendLine(null) then adds an empty line.
					logs.AppendLine(Marshal.PtrToStringAnsi(asl_get(msg, "Message")));
				}
				aslresponse_free(response);
				asl_free(query);
				return logs.ToString();
			});
		}
	}
}
