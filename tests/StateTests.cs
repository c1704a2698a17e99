/*
 * Compares the states PlatformServices reports with figures read from Linux /proc files and with
 * command output. Memory figures change between two readings, so they only have to fall within 20
 * percent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UIKit;
using Xamarin.InsightsCore;
using Xunit;

namespace Tests
{
	public class StateTests
	{
		/// <summary>
		/// Takes the first line starting with the key and a colon, and multiplies its second field
		/// by 1024; "VmRSS:   1234 kB" gives 1263616. A missing key makes First throw.
		/// </summary>
		private static long ProcKilobytes(string file, string key)
		{
			var line = File.ReadLines(file).First(l => l.StartsWith(key + ":"));
			return long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
		}

		/// <summary>
		/// Runs the command to completion and returns its standard output, trimmed.
		/// </summary>
		private static string Run(string command, string arguments = "")
		{
			var process = Process.Start(new ProcessStartInfo(command, arguments) {RedirectStandardOutput = true});
			var output = process.StandardOutput.ReadToEnd().Trim();
			process.WaitForExit();
			return output;
		}

		[Fact]
		public void AppStateGivesThisProcessesResidentSize()
		{
			var state = Host.Start().GetAppState().Result;

			var resident = ProcKilobytes("/proc/self/status", "VmRSS");
			Assert.InRange(state.MemoryUse, resident * 0.8, resident * 1.2);
			// Orientation reads "unknown" in this sandbox.
			Assert.Equal("unknown", state.Orientation);
		}

		[Fact]
		public void DeviceStateGivesTheFreeMemory()
		{
			var services = Host.Start();

			var free = ProcKilobytes("/proc/meminfo", "MemFree");
			Assert.InRange(services.GetDeviceState().Result.FreeMemory, free * 0.8, free * 1.2);
			// The asynchronous and blocking forms must both agree with /proc/meminfo.
			Assert.InRange(services.GetDeviceStateBlocking().FreeMemory, free * 0.8, free * 1.2);
		}

		[Fact]
		public void DeviceInfoGivesModelProcessorsResolutionAndId()
		{
			var window = new UIWindow();
			var services = Host.Start(window);
			// The empty main-thread call lets work already queued there run before device info is
			// read.
			window.InvokeOnMainThread(() => { });

			var info = services.GetDeviceInfoData().Result;

			// Model must match uname -m and the processor count nproc, while resolution must be
			// 390 by 844.
			Assert.Equal(Run("uname", "-m"), info.Model);
			Assert.Equal(int.Parse(Run("nproc")), info.ProcessorCount);
			Assert.Equal(390, info.Resolution.Width);
			Assert.Equal(844, info.Resolution.Height);
			// Each call builds a new info object.
			Assert.NotSame(info, services.GetDeviceInfoDataBlocking());
			Assert.True(Guid.TryParse(services.GetDeviceId(), out _));
			// The device id is a GUID and stays the same across calls.
			Assert.Equal(services.GetDeviceId(), services.GetDeviceId());
		}

		[Fact]
		public void SystemLogsHoldOnlyThisProcessesMessages()
		{
			var logs = Host.Start().SystemLogs();

			// Only the single "App started" line, ending in a newline, may appear.
			Assert.Equal("App started" + Environment.NewLine, logs);
		}

		[Fact]
		public void AnUnknownHardwareNameFails()
		{
			Host.Start();

			// An unknown name throws a plain Exception whose message names it, for both the int
			// and string readers.
			var error = Assert.Throws<Exception>(() => SysCtl.ByNameAsInt("hw.nosuchname"));
			Assert.Contains("hw.nosuchname", error.Message);
			Assert.Throws<Exception>(() => SysCtl.ByNameAsString("hw.nosuchname"));
		}
	}
}
