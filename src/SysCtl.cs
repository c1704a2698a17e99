/*
 * Reads system values by name through sysctlbyname in two calls, one for the size and one for the
 * data, and returns them as an int or an ANSI string.
 */
using System;
using System.Runtime.InteropServices;

namespace Xamarin.InsightsCore
{
	internal static class SysCtl
	{
		[System.Runtime.InteropServices.DllImport("/usr/lib/libSystem.dylib", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		static extern int sysctlbyname(
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string property,
			IntPtr output, IntPtr oldLen, IntPtr newp, uint newlen
		);

		/// <summary>
		/// Returns unmanaged memory owned by the caller, who must free it with FreeHGlobal, as both
		/// public readers do.
		/// </summary>
		static IntPtr ByNameAsPtr(string name)
		{
			// Get the size
			var size = Marshal.AllocHGlobal(IntPtr.Size);
			Marshal.WriteIntPtr(size, IntPtr.Zero);

			try {
				// With a null output buffer, the call only writes the needed byte count into size.
				sysctlbyname(name, IntPtr.Zero, size, IntPtr.Zero, 0);

				int intSize = (int)Marshal.ReadIntPtr(size);
				if (intSize < 1)
					throw new Exception ("Could not read hardware paramater: " + name);

				var retPtr = Marshal.AllocHGlobal(intSize);
				if (sysctlbyname(name, retPtr, size, IntPtr.Zero, 0) != 0)
					throw new Exception ("Calling sysctlbyname failed");

				return retPtr;
			}
			finally
			{
				Marshal.FreeHGlobal (size);
			}
		}

		public static int ByNameAsInt (string name)
		{
			var retPtr = ByNameAsPtr (name);
			// Only the first four bytes of the returned buffer are read.
			var ret = Marshal.ReadInt32(retPtr);
			Marshal.FreeHGlobal(retPtr);
			return ret;
		}

		public static string ByNameAsString(string name)
		{
			var retPtr = ByNameAsPtr (name);
			var ret = Marshal.PtrToStringAnsi(retPtr);
			Marshal.FreeHGlobal (retPtr);
			return ret;
		}
	}
}
