/*
 * Declares the contract between the core and the platform side, with Device as the single static
 * slot holding the services object. IPlatformServices lists the events the platform raises and the
 * queries the core makes, several of them both as a Task and in a blocking form. The event
 * argument classes carry each event's data, and IUIObserver describes one level of a chain of
 * observers over the view controller tree. FuzzyNetworkState reduces connectivity to none, Wi-Fi
 * or cellular.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using UIKit;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Where the platform side reaches the platform services that the caller set.
	/// </summary>
	internal static class Device
	{
		/// <summary>
		/// Null until a caller assigns it; a later assignment replaces the object for every later
		/// reader.
		/// </summary>
		public static IPlatformServices PlatformServices { get; set; }
	}

	/// <summary>
	/// What the core calls on the platform side.
	/// </summary>
	internal interface IPlatformServices
	{
		event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
		event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;
		event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange;
		event EventHandler<EventArgs> Terminating;
		event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;
		event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;
		event EventHandler<PortableTrackEventArgs> TrackEvent;

		void Ready();
		string GenerateHash(string input);
		/// <summary>
		/// disableInsights defaults to false, so callers that omit it keep the usual handling.
		/// </summary>
		void EmitInternalException(Exception exception, bool disableInsights = false);
		long GetMilliSecondsSinceEpoch();
		string SystemLogs();
		void InjectMockEventEmitter(IMockUnhandledExceptionEventEmitter eventEmitter);
		Assembly[] GetAssemblies();
		bool IsBackgrounded();
		IExceptionProcessor GetExceptionProcessor();
		string GetDeviceId();
		Task<AppState> GetAppState();
		AppState GetAppStateBlocking();
		Task<DeviceState> GetDeviceState();
		DeviceState GetDeviceStateBlocking();
		Task<DeviceInfoData> GetDeviceInfoData();
		DeviceInfoData GetDeviceInfoDataBlocking();
		bool IsCompressedStreamSupported();
		Stream GetCompressedStream(Stream stream, CompressionMode compressionMode);
		IWebPoster CreateWebPoster();
		IStopwatch GetStopwatch();
		Task<Stream> GetFileReadStream(string id);
		Task<Stream> GetFileWriteStream(string id);
		Stream GetFileWriteStreamBlocking(string id);
		string[] GetDirectoryListing();
		void DeleteFile(string filename);
		string GetAppVersion();
		string GetAppExtraVersion();
		void LogDebug(string message);
		void LogWarning(string message);
	}

	/// <summary>
	/// An observer of one level of the view controller tree.
	/// </summary>
	internal interface IUIObserver : IDisposable
	{
		event EventHandler<UIViewController> ViewControllerChanged;
		bool hasChildren { get; }
		UIViewController CurrentView { get; }
		/// <summary>
		/// An observer for the level below this one, which lets a caller walk down the chain level
		/// by level.
		/// </summary>
		IUIObserver CurrentUIObserver { get; }
	}

	/// <summary>
	/// Implemented by the caller to feed exceptions in as if they were unhandled.
	/// </summary>
	internal interface IMockUnhandledExceptionEventEmitter
	{
		event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
	}

	internal class PortableUnhandledExceptionEventArgs : EventArgs
	{
		/// <summary>
		/// This constructor leaves Exception null and DisableInsights false; Exception can be set
		/// afterwards, but DisableInsights has a private setter and stays false.
		/// </summary>
		public PortableUnhandledExceptionEventArgs()
		{
		}

		public PortableUnhandledExceptionEventArgs(Exception exception, bool disableInsights)
		{
			Exception = exception;
			DisableInsights = disableInsights;
		}

		public Exception Exception { get; set; }
		public bool DisableInsights { get; private set; }
	}

	internal class PortableCrashBlobEventArgs : EventArgs
	{
		public PortableCrashBlobEventArgs(byte[] report, string reporter)
		{
			Report = report;
			Reporter = reporter;
		}

		/// <summary>
		/// The constructor takes the array as given, null included, so readers have to allow for a
		/// null Report.
		/// </summary>
		public byte[] Report { get; private set; }
		public string Reporter { get; private set; }
	}

	internal class PortableTrackEventArgs : EventArgs
	{
		public PortableTrackEventArgs(string id, IDictionary<string, string> data)
		{
			Id = id;
			Data = data;
		}

		public string Id { get; private set; }
		/// <summary>
		/// The dictionary reference is stored as passed, not copied, so later changes by the sender
		/// show through.
		/// </summary>
		public IDictionary<string, string> Data { get; private set; }
	}

	internal class BackgroundedChangedEventArgs : EventArgs
	{
		public BackgroundedChangedEventArgs(bool backgrounded)
		{
			Backgrounded = backgrounded;
		}

		public bool Backgrounded { get; private set; }
	}

	internal enum FuzzyNetworkState
	{
		/// <summary>
		/// First member, so it is also the default value of a FuzzyNetworkState field.
		/// </summary>
		None,
		Wifi,
		Cellular
	}

	internal class FuzzyNetworkChangeEventArgs : EventArgs
	{
		/// <summary>
		/// Leaves DetailedState null.
		/// </summary>
		public FuzzyNetworkChangeEventArgs(FuzzyNetworkState state) : this(state, null)
		{
		}

		public FuzzyNetworkChangeEventArgs(FuzzyNetworkState state, string detailedState)
		{
			State = state;
			DetailedState = detailedState;
		}

		public FuzzyNetworkState State { get; private set; }
		public string DetailedState { get; private set; }
	}
}
