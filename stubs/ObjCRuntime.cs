// Stand-in for iOS's ObjCRuntime: selectors, and Dlfcn over the system libraries that
// SystemLibraries maps to this machine.
using System;
using System.Runtime.InteropServices;

namespace ObjCRuntime
{
	public class Selector
	{
		public Selector(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	public static class Dlfcn
	{
		public static IntPtr dlopen(string path, int mode)
		{
			var handle = Stubs.SystemLibraries.Load(path);
			return handle != IntPtr.Zero || NativeLibrary.TryLoad(path, out handle) ? handle : IntPtr.Zero;
		}

		public static int dlclose(IntPtr handle)
		{
			NativeLibrary.Free(handle);
			return 0;
		}

		/// <summary>
		/// The pointer-sized value stored at the symbol.
		/// </summary>
		public static IntPtr GetIntPtr(IntPtr handle, string symbol)
		{
			return NativeLibrary.TryGetExport(handle, symbol, out var address) ? Marshal.ReadIntPtr(address) : IntPtr.Zero;
		}
	}
}
