using System;
using System.Runtime.InteropServices;

namespace Xamarin.InsightsCore
{
	internal static class SignalHelper
	{
		public enum Signal
		{
			SIGABRT = 6, // Abort signal from abort(3)
			SIGFPE = 8, // Floating point exception
			SIGBUS = 10, // Bus error (bad memory access)
			SIGSEGV = 11, // Invalid memory reference
		}

		[System.Runtime.InteropServices.DllImport("/usr/lib/libc.dylib")]
		public static extern int sigaction(Signal sig, IntPtr action, IntPtr oldAction);

		/// <summary>
		/// Keeps the current FPE, BUS and SEGV signal handlers while the given code runs
		/// and restores them afterwards.
		/// </summary>
		public static void HookSignalHandling(Action signalHandlingCode)
		{
			// Each buffer receives a struct sigaction; 512 bytes gives headroom over its size.
			var FPEAction = Marshal.AllocHGlobal (512);
			var BUSAction = Marshal.AllocHGlobal (512);
			var SEGVAction = Marshal.AllocHGlobal (512);

			// A null new action only reads the current handler into the buffer without changing
			// it.
			sigaction (Signal.SIGFPE, IntPtr.Zero, FPEAction);
			sigaction (Signal.SIGBUS, IntPtr.Zero, BUSAction);
			sigaction (Signal.SIGSEGV, IntPtr.Zero, SEGVAction);

			// SIGABRT is not saved, so whatever this code installs for it stays in place.
			signalHandlingCode.Invoke ();

			// Restoring must come after the invoke and before the buffers are freed.
			sigaction (Signal.SIGFPE, FPEAction, IntPtr.Zero);
			sigaction (Signal.SIGBUS, BUSAction, IntPtr.Zero);
			sigaction (Signal.SIGSEGV, SEGVAction, IntPtr.Zero);

			Marshal.FreeHGlobal (FPEAction);
			Marshal.FreeHGlobal (BUSAction);
			Marshal.FreeHGlobal (SEGVAction);
		}
	}
}
