/*
 * Adapts the iOS platform to IPlatformServices by turning platform signals into the interface's
 * events: runtime unhandled exceptions, background and terminate notices, reachability changes,
 * pending PLCrashReporter reports and view controller changes. It also supplies device, app and
 * memory state, hashing, compression and file streams kept in the caches directory. The
 * constructor wires the exception, background and reachability sources and queues a main-thread
 * read of the screen size. Ready must be called afterwards to emit the initial network state, any
 * pending crash report, startup timing and to start UI tracking. deviceResolution is shared
 * between the main-thread callback and GetDeviceInfoDataBlocking and is guarded by locking this.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Foundation;
using UIKit;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	internal class PlatformServices : IPlatformServices
	{
		private readonly BackgroundObserver backgroundObserver;
		private readonly PLCrashReporterHandler crashReporterHandler;
		/// <summary>
		/// Stays at -1 by -1 until the main-thread callback queued in the constructor has run.
		/// </summary>
		private DeviceResolution deviceResolution = new DeviceResolution {Height = -1, Width = -1};
		private UIObserver uiObserver;

		private void HandlePendingCrashReporterReport()
		{
			var pendingCrashReport = crashReporterHandler.PendingCrashReport;
			if (pendingCrashReport == null)
				return;

			// Tags the blob with "plcrashreporter" as its source so subscribers can tell which
			// reporter produced it.
			NewCrashBlob?.Invoke(this, new PortableCrashBlobEventArgs(pendingCrashReport, "plcrashreporter"));
		}

		private void MockOnUnhandledException(object sender, PortableUnhandledExceptionEventArgs portableUnhandledExceptionEventArgs)
		{
			UnhandledException?.Invoke(sender, portableUnhandledExceptionEventArgs);
		}

		private void HandleException(object sender, Exception exception)
		{
			UnhandledException?.Invoke(sender, new PortableUnhandledExceptionEventArgs
			{
				Exception = exception
			});
		}

		public PlatformServices()
		{
			LogDebug("Connecting to unhandled exception handler");
			// Attach to the unhandled exception handler.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

			backgroundObserver = new BackgroundObserver();
			// Both handlers re-raise with this as the sender, so subscribers never see the
			// observer itself.
			backgroundObserver.BackgroundedChanged += (source, args) => BackgroundStateChange?.Invoke(this, args);
			backgroundObserver.Terminating += (source, args) => Terminating?.Invoke(this, args);

			crashReporterHandler = new PLCrashReporterHandler();
			// We want to obtain device resolution as soon as possible, but since UIKit.UIScreen.MainScreen.Bounds
			// has to happen on the UI thread, we dispatch it there.
			new NSObject().BeginInvokeOnMainThread(() =>
			{
				// Screen bounds are read inside the dispatched block, so the value lands here some
				// time after construction has returned.
				UpdateDeviceResolution(new DeviceResolution
				{
					Width = (float) UIScreen.MainScreen.Bounds.Width,
					Height = (float) UIScreen.MainScreen.Bounds.Height
				});
			});

			Reachability.InternetConnectionStatus();
			Reachability.ReachabilityChanged += OnReachabilityChanged;
		}

		private void OnReachabilityChanged(object sender, EventArgs eventArgs)
		{
			// Unlike the initial event in Ready, this one also carries the detailed network state.
			NetworkChanged?.Invoke(this, new FuzzyNetworkChangeEventArgs(HardwareDetector.FuzzyNetworkState,
				HardwareDetector.detailedNetworkState()));
		}

		private void UpdateDeviceResolution(DeviceResolution res)
		{
			lock (this)
			{
				deviceResolution = res;
			}
		}

		public string GenerateHash(string input)
		{
			// Hashes the UTF-16LE bytes of input. BitConverter.ToString renders the 64-byte digest
			// as 64 uppercase hex pairs joined by hyphens, 191 characters in all.
			var sha = new SHA512Managed();
			byte[] hash = sha.ComputeHash(Encoding.Unicode.GetBytes(input));
			return BitConverter.ToString(hash);
		}

		public void EmitInternalException(Exception exception, bool disableInsights = false)
		{
			// Returns without raising when nothing is subscribed.
			if (InternalException == null)
			{
				return;
			}

			InternalException?.Invoke(this,
				new PortableUnhandledExceptionEventArgs(exception, disableInsights));
		}

		public long GetMilliSecondsSinceEpoch()
		{
			// Uses the UTC clock, so the result does not shift with the device time zone.
			return (long) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
		}

		public string SystemLogs()
		{
			// Waits synchronously on the ASL gathering task.
			return ASLObserver.gatherASLForThisProcess().Result;
		}


		public event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
		public event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;
		public event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange;
		public event EventHandler<EventArgs> Terminating;
		public event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;
		public event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;
		public event EventHandler<PortableTrackEventArgs> TrackEvent;

		public void Ready()
		{
			// Announces the current network state once at startup, before any reachability change
			// has occurred.
			NetworkChanged?.Invoke(this, new FuzzyNetworkChangeEventArgs(HardwareDetector.FuzzyNetworkState));

			CheckForNewCrashReporterReports();
			GetAppUptime();

			// UITracking is enabled by default. It is only disabled when the XIEnableUITracking key
			// in the plist is a boolean set to false.
			if (GetIsUITrackingEnabled())
			{
				LogDebug("UITracking is enabled.");
				uiObserver = new UIObserver();
				uiObserver.ViewControllerChanged += UIObserverOnViewControllerChanged;
			}
			else
			{
				LogWarning("UITracking is disabled.");
			}
		}

		private void UIObserverOnViewControllerChanged(object sender, UIViewController uiViewController)
		{
			if (uiViewController == null)
			{
				return;
			}

			// Title and NibName may be null and are passed through unchanged as dictionary values.
			EmitTrackEvent("X-UIView-Changed",
				new Dictionary<string, string>
				{
					{"viewTitle", uiViewController.Title},
					{"viewHandle", uiViewController.Handle.ToString()},
					{"nibName", uiViewController.NibName}
				});
		}

		public void InjectMockEventEmitter(IMockUnhandledExceptionEventEmitter eventEmitter)
		{
			if (eventEmitter != null)
			{
				// Mock exceptions reach the same UnhandledException subscribers as real ones.
				eventEmitter.UnhandledException += MockOnUnhandledException;
			}
		}

		public Assembly[] GetAssemblies()
		{
			return AppDomain.CurrentDomain.GetAssemblies();
		}

		public bool IsBackgrounded()
		{
			return backgroundObserver.IsBackgrounded;
		}

		public IExceptionProcessor GetExceptionProcessor()
		{
			return new DefaultExceptionProcessor();
		}

		public string GetDeviceId()
		{
			return UIDevice.CurrentDevice.IdentifierForVendor.AsString();
		}

		public Task<AppState> GetAppState()
		{
			// Each async getter just runs its blocking counterpart on the thread pool.
			return Task.Run(() => { return GetAppStateBlocking(); });
		}

		public Task<DeviceState> GetDeviceState()
		{
			return Task.Run(() => { return GetDeviceStateBlocking(); });
		}

		public bool IsCompressedStreamSupported()
		{
			return CompressionHandler.PerformCompressionCheck();
		}

		public Stream GetCompressedStream(Stream stream, CompressionMode compressionMode)
		{
			return CompressionHandler.GetCompressedStream(stream, compressionMode);
		}

		public IWebPoster CreateWebPoster()
		{
			return new WebPoster40();
		}

		public IStopwatch GetStopwatch()
		{
			return new PlatformStopWatch();
		}

		public Task<Stream> GetFileReadStream(string id)
		{
			return Task.Run(() => { return GetFileReadStreamBlocking(id); });
		}

		private Stream GetFileReadStreamBlocking(string id)
		{
			if (!Directory.Exists(ConfigDirectory))
			{
				Directory.CreateDirectory(ConfigDirectory);
			}

			string path = Path.Combine(ConfigDirectory, id);
			try
			{
				// A file that does not exist yet is created and returned as an empty stream
				// positioned at zero, so callers always receive a readable stream.
				return File.OpenRead(path);
			}
			catch (FileNotFoundException)
			{
				// Empty file.
				return File.Create(path);
			}
		}


		public Task<Stream> GetFileWriteStream(string id)
		{
			return Task.Run(() => { return GetFileWriteStreamBlocking(id); });
		}

		public AppState GetAppStateBlocking()
		{
			// MemoryUse is -1 when the task_info call fails, and orientation is always reported as
			// "unknown".
			return new AppState()
			{
				Backgrounded = IsBackgrounded(),
				MemoryUse = MemoryHelper.GetResidentSize(),
				Orientation = "unknown"
			};
		}

		public DeviceState GetDeviceStateBlocking()
		{
			return HardwareDetector.DeviceState;
		}

		private bool GetIsUITrackingEnabled()
		{
			if (NSBundle.MainBundle == null)
			{
				return true;
			}

			NSObject obj = NSBundle.MainBundle.ObjectForInfoDictionary("XIEnableUITracking");

			if (obj == null)
			{
				return true;
			}

			// Any value that is not an NSNumber keeps tracking on. For example, the string "NO"
			// still enables it, while a boolean false disables it.
			return !(obj is NSNumber) || (obj as NSNumber).BoolValue;
		}

		public string GetAppVersion()
		{
			if (NSBundle.MainBundle == null)
			{
				// Falls back to "0.0.0" when there is no main bundle or the CFBundleVersion key is
				// absent.
				return "0.0.0";
			}

			NSObject obj = NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleVersion");

			if (obj == null)
			{
				return "0.0.0";
			}

			return obj.ToString();
		}

		public string GetAppExtraVersion()
		{
			if (NSBundle.MainBundle == null)
			{
				return "";
			}

			NSObject obj = NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleShortVersionString");

			if (obj == null)
			{
				return "";
			}

			return obj.ToString();
		}

		public Task<DeviceInfoData> GetDeviceInfoData()
		{
			return Task.Run(() => { return GetDeviceInfoDataBlocking(); });
		}

		public DeviceInfoData GetDeviceInfoDataBlocking()
		{
			lock (this)
			{
				// The lock ensures the resolution read here does not interleave with the
				// main-thread write in UpdateDeviceResolution.
				var deviceInfoData = HardwareDetector.DeviceInfoData;
				deviceInfoData.Resolution = deviceResolution;
				return deviceInfoData;
			}
		}

		private static string ConfigDirectory
		{
			get
			{
				string basePath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
				// Resolves to Library/Caches beside the folder returned for MyDocuments. It is
				// recomputed on every access.
				return Path.Combine(basePath, "..", "Library", "Caches");
			}
		}

		public Stream GetFileWriteStreamBlocking(string id)
		{
			// Ensure directory
			if (!Directory.Exists(ConfigDirectory))
			{
				Directory.CreateDirectory(ConfigDirectory);
			}
			string path = Path.Combine(ConfigDirectory, id);
			// File.Create truncates any existing file with this id.
			return File.Create(path);
		}

		public string[] GetDirectoryListing()
		{
			// Ensure directory
			if (!Directory.Exists(ConfigDirectory))
			{
				Directory.CreateDirectory(ConfigDirectory);
			}
			return Directory.GetFiles(ConfigDirectory);
		}

		public void DeleteFile(string filename)
		{
			// Ensure directory
			if (!Directory.Exists(ConfigDirectory))
			{
				Directory.CreateDirectory(ConfigDirectory);
			}
			try
			{
				// Failures are swallowed after the debug call, so a missing or locked file does
				// not propagate to the caller.
				File.Delete(Path.Combine(ConfigDirectory, filename));
			}
			catch (Exception ex)
			{
				LogDebug("Could not delete file: " + filename + ": " + ex.Message);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LogDebug(string message)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LogWarning(string message)
		{
			message = "Warning: " + message;
		}

		private void CheckForNewCrashReporterReports()
		{
			if (!crashReporterHandler.HasPendingCrashReport)
			{
				return;
			}

			LogDebug("PLCrashReporter has pending crash report");

			HandlePendingCrashReporterReport();
		}

		private void CurrentDomainOnUnhandledException(object sender,
			UnhandledExceptionEventArgs unhandledExceptionEventArgs)
		{
			// Events are raised first; the signal call below is made only when the runtime reports
			// that the process is terminating.
			var exception = (Exception) unhandledExceptionEventArgs.ExceptionObject;

			HandleException(sender, exception);

			if (unhandledExceptionEventArgs.IsTerminating)
			{
				// Passes null pointers for both the new and the old action arguments.
				SignalHelper.sigaction(SignalHelper.Signal.SIGABRT, IntPtr.Zero, IntPtr.Zero);
			}
		}

		public delegate void UnhandledExceptionMockHandler(Exception exception);

		private void EmitTrackEvent(string id, IDictionary<string, string> data)
		{
			TrackEvent?.Invoke(this, new PortableTrackEventArgs(id, data));
		}

		private void EmitTrackEvent(string id, string key, string value)
		{
			// Wraps a single key and value into a one-entry dictionary.
			EmitTrackEvent(id, new Dictionary<string, string> {{key, value}});
		}

		private void GetAppUptime()
		{
			var appStart = Process.GetCurrentProcess().StartTime.ToUniversalTime();
			var epoch = new DateTime(1970, 1, 1);
			// Uptime in milliseconds is now minus the process start time, both measured from the
			// epoch. For example, a start at 1000 ms and a current time of 3500 ms gives "2500".
			// InvariantCulture keeps the decimal point independent of locale.
			double diff = GetMilliSecondsSinceEpoch() - appStart.Subtract(epoch).TotalMilliseconds;

			EmitTrackEvent("X-Startup-Timing", "X-Xamarin-Duration", diff.ToString(CultureInfo.InvariantCulture));
		}
	}
}
