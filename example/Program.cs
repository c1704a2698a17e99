// The start: plays the library's core, which calls PlatformServices, and the iOS app that hosts it.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Foundation;
using UIKit;
using Xamarin.InsightsCore;

namespace Example
{
	/// <summary>
	/// Overriding Window makes this app's class declare the property, so RespondsToSelector answers
	/// true for "window" on this delegate.
	/// </summary>
	internal class AppDelegate : UIApplicationDelegate
	{
		public override UIWindow Window { get; set; }
	}

	internal static class Program
	{
		/// <summary>
		/// Native setenv changes the environment that native code reads with getenv; on Unix,
		/// Environment.SetEnvironmentVariable changes only the runtime's own copy.
		/// </summary>
		[DllImport("libc")]
		private static extern int setenv(string name, string value, int overwrite);

		/// <summary>
		/// Lays the app sandbox, HOME holding Documents/, and a system log store that holds a
		/// message of this process and one of another.
		/// </summary>
		internal static string LaySandbox()
		{
			var sandbox = Path.Combine(AppContext.BaseDirectory, "sandbox");
			Directory.CreateDirectory(Path.Combine(sandbox, "Documents"));
			// HOME is set for the runtime, which is enough for managed code that resolves the user
			// profile folder from it.
			Environment.SetEnvironmentVariable("HOME", sandbox);
			var store = Path.Combine(sandbox, "asl.log");
			var pid = Environment.ProcessId;
			// Each line is a PID, a tab and a message; the second uses pid + 1 (4201 for PID
			// 4200), so it belongs to another process.
			File.WriteAllText(store, pid + "\tApp started\n" + (pid + 1) + "\tAnother app's message\n");
			// The final 1 replaces any ASL_STORE already set.
			setenv("ASL_STORE", store, 1);
			return sandbox;
		}

		/// <summary>
		/// Writes the app's Info.plist beside it, with the given keys and values.
		/// </summary>
		internal static void WriteInfoPlist(string entries)
		{
			File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Info.plist"), "<plist version=\"1.0\"><dict>" + entries + "</dict></plist>");
		}

		/// <summary>
		/// Sets the app delegate with the window, then starts the platform services as the core does.
		/// </summary>
		internal static PlatformServices Start(UIWindow window)
		{
			// The delegate carries the window, so code that reaches the window through the app
			// delegate finds this tab bar tree.
			UIApplication.SharedApplication.Delegate = new AppDelegate {Window = window};
			var services = new PlatformServices();
			Device.PlatformServices = services;
			return services;
		}

		private static void Print(string name, object value)
		{
			Console.WriteLine(name + ": " + value);
		}

		private static void Main(string[] args)
		{
			LaySandbox();
			WriteInfoPlist("<key>CFBundleVersion</key><string>1.0.3</string><key>CFBundleShortVersionString</key><string>1.0</string>");
			var home = new UINavigationController(new UIViewController {Title = "Home"}) {Title = "Home tab"};
			var settings = new UINavigationController(new UIViewController {Title = "Settings"}) {Title = "Settings tab"};
			// Setting the tabs selects the first one, home, because nothing is selected yet.
			var tabs = new UITabBarController {ViewControllers = new UIViewController[] {home, settings}};
			var window = new UIWindow {RootViewController = tabs};

			var services = Start(window);
			// Every handler is attached before Ready is called.
			services.UnhandledException += (sender, e) => Print("UnhandledException", e.Exception.GetType() + ": " + e.Exception.Message);
			services.InternalException += (sender, e) => Print("InternalException", e.Exception.GetType() + ": " + e.Exception.Message);
			services.BackgroundStateChange += (sender, e) => Print("BackgroundStateChange", e.Backgrounded ? "backgrounded" : "foreground");
			services.Terminating += (sender, e) => Print("Terminating", "");
			// Report may be null: its length then prints as empty and the empty array decodes to
			// an empty first line.
			services.NewCrashBlob += (sender, e) => Print("NewCrashBlob", e.Reporter + ", " + e.Report?.Length + " bytes: "
				+ System.Text.Encoding.UTF8.GetString(e.Report ?? new byte[0]).Split('\n')[0]);
			services.NetworkChanged += (sender, e) => Print("NetworkChanged", e.State + " " + e.DetailedState);
			services.TrackEvent += (sender, e) => Print("TrackEvent", e.Id + " " + string.Join(", ", e.Data.Select(d => d.Key + "=" + d.Value)));
			services.Ready();

			// With the argument crash, the exception leaves Main unhandled and ends the process
			// before any later step.
			if (args.Contains("crash"))
			{
				throw new InvalidOperationException("The app crashed on purpose");
			}

			Console.WriteLine("Waiting for UI tracking to begin...");
			Thread.Sleep(5500);
			// Main does not run on the main thread, so each call queues its action there and waits
			// for it; the tab change reaches key-value observers before the push.
			window.InvokeOnMainThread(() => tabs.SelectedViewController = settings);
			window.InvokeOnMainThread(() => settings.PushViewController(new UIViewController {Title = "Details"}, true));

			// Observers run on this thread before the post returns, so the state read next already
			// reflects the change.
			NSNotificationCenter.DefaultCenter.PostNotificationName(UIApplication.DidEnterBackgroundNotification.ToString(), null);
			// Result blocks until the task ends; a failure in it surfaces wrapped in an
			// AggregateException.
			var backgrounded = services.GetAppState().Result;
			Print("AppState", "Backgrounded=" + backgrounded.Backgrounded + ", IsBackgrounded=" + services.IsBackgrounded());
			NSNotificationCenter.DefaultCenter.PostNotificationName(UIApplication.WillEnterForegroundNotification.ToString(), null);

			var app = services.GetAppState().Result;
			Print("AppState", "Backgrounded=" + app.Backgrounded + ", MemoryUse=" + app.MemoryUse + " bytes, Orientation=" + app.Orientation);
			Print("DeviceState", "FreeMemory=" + services.GetDeviceState().Result.FreeMemory + " bytes");
			var info = services.GetDeviceInfoData().Result;
			Print("DeviceInfoData", "Model=" + info.Model + ", ProcessorCount=" + info.ProcessorCount
				+ ", Resolution=" + info.Resolution.Width + "x" + info.Resolution.Height);
			Print("DeviceId", services.GetDeviceId());
			Print("AppVersion", services.GetAppVersion() + " (" + services.GetAppExtraVersion() + ")");
			Print("ProcessId", Environment.ProcessId);
			// The leading newline puts the log text on its own lines; TrimEnd drops the last line
			// break.
			Print("SystemLogs", Environment.NewLine + services.SystemLogs().TrimEnd());
			NSNotificationCenter.DefaultCenter.PostNotificationName(UIApplication.WillTerminateNotification.ToString(), null);
		}
	}
}
