/*
 * Follows exceptions through PlatformServices. An injected emitter's unhandled exceptions reach
 * UnhandledException, and EmitInternalException reaches InternalException. A crash in a separate
 * run of the example is stored and then handed to the next start's NewCrashBlob listeners once. A
 * report file that cannot be read becomes an internal exception at Ready.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using UIKit;
using Xamarin.InsightsCore;
using Xunit;

namespace Tests
{
	public class ExceptionTests
	{
		/// <summary>
		/// Lets the test raise UnhandledException on demand once the services subscribe to it
		/// through InjectMockEventEmitter.
		/// </summary>
		private class Emitter : IMockUnhandledExceptionEventEmitter
		{
			public event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;

			public void Raise(Exception exception)
			{
				// With no subscriber the null-conditional call raises nothing.
				UnhandledException?.Invoke(this, new PortableUnhandledExceptionEventArgs {Exception = exception});
			}
		}

		[Fact]
		public void InjectedAndInternalExceptionsReachTheirEvents()
		{
			var services = Host.Start();
			var unhandled = Host.Collect<PortableUnhandledExceptionEventArgs>(out var onUnhandled);
			var internals = Host.Collect<PortableUnhandledExceptionEventArgs>(out var onInternal);
			services.UnhandledException += onUnhandled;
			services.InternalException += onInternal;
			var emitter = new Emitter();
			services.InjectMockEventEmitter(emitter);
			var injected = new InvalidOperationException("injected");
			var failure = new IOException("internal");

			emitter.Raise(injected);
			// The second argument comes back as DisableInsights on the reported arguments.
			services.EmitInternalException(failure, true);

			// Assert.Same demands the very instance that was raised.
			Assert.Same(injected, Assert.Single(unhandled).Exception);
			var reported = Assert.Single(internals);
			Assert.Same(failure, reported.Exception);
			Assert.True(reported.DisableInsights);
		}

		[Fact]
		public void AnAppCrashIsReportedThenHandedOverOnceAtTheNextStart()
		{
			Host.Start();
			// The crash runs in its own dotnet process, started with the crash argument, so it
			// ends that process rather than the test runner.
			var crash = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\" crash")
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true
			});
			// Standard error is read asynchronously while standard output is read to the end, so
			// neither redirected pipe can fill and stall the child.
			var error = crash.StandardError.ReadToEndAsync();
			var output = crash.StandardOutput.ReadToEnd();
			crash.WaitForExit();

			Assert.Equal(134, crash.ExitCode);
			// The app's own UnhandledException line on standard output shows its handler ran
			// before the runtime wrote its message to standard error.
			Assert.Contains("UnhandledException: System.InvalidOperationException: The app crashed on purpose", output);
			Assert.StartsWith("Unhandled exception. System.InvalidOperationException", error.Result);

			// A fresh start with a new window gets the stored report at Ready as a single UTF-8
			// blob tagged plcrashreporter.
			var next = Host.Start(new UIWindow());
			var blobs = Host.Collect<PortableCrashBlobEventArgs>(out var onBlob);
			next.NewCrashBlob += onBlob;
			next.Ready();
			var blob = Assert.Single(blobs);
			Assert.Equal("plcrashreporter", blob.Reporter);
			Assert.StartsWith("System.InvalidOperationException: The app crashed on purpose", Encoding.UTF8.GetString(blob.Report));

			// A third start reuses the same handler and list; the count staying at one shows the
			// report is not handed over again.
			var after = Host.Start(new UIWindow());
			after.NewCrashBlob += onBlob;
			after.Ready();
			Assert.Single(blobs);
		}

		[Fact]
		public void AReportThatCannotBeLoadedIsAnInternalException()
		{
			// A symbolic link to a target that does not exist sits where the live report goes, so
			// the report appears present but cannot be read; it is laid before Host.Start so Ready
			// meets it.
			var report = Path.Combine(Example.Program.LaySandbox(), "Library", "PLCrashReporter", "live_report.plcrash");
			Directory.CreateDirectory(Path.GetDirectoryName(report));
			File.CreateSymbolicLink(report, report + ".missing");
			try
			{
				var services = Host.Start();
				var internals = Host.Collect<PortableUnhandledExceptionEventArgs>(out var onInternal);
				services.InternalException += onInternal;

				services.Ready();

				Assert.IsType<PLCrashReporterReadDataException>(Assert.Single(internals).Exception);
			}
			finally
			{
				// Removes the link so later starts in the same sandbox do not meet the broken
				// report.
				File.Delete(report);
			}
		}
	}
}
