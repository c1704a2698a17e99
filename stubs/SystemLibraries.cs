// Stand-in for the paths of the iOS system libraries: /usr/lib/libc.dylib is this machine's libc,
// /usr/lib/libSystem.dylib is libSystem.so, built from libSystem.c beside this assembly. Both are
// mapped as soon as this assembly is first used.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace Stubs
{
	internal static class SystemLibraries
	{
		[ModuleInitializer]
		internal static void Map()
		{
			AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) => Load(name);
		}

		internal static IntPtr Load(string path)
		{
			switch (path)
			{
				case "/usr/lib/libc.dylib":
					return NativeLibrary.Load("libc.so.6");
				case "/usr/lib/libSystem.dylib":
					return NativeLibrary.Load(Path.Combine(Path.GetDirectoryName(typeof(SystemLibraries).Assembly.Location), "libSystem.so"));
				default:
					return IntPtr.Zero;
			}
		}
	}
}
