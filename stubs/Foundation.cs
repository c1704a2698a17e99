// Stand-in for iOS's Foundation: the members this project calls, and what a host needs to drive
// them. Not a rebuild of Foundation.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using ObjCRuntime;

namespace Foundation
{
	public class NSObject : IDisposable
	{
		private static long lastHandle;
		private readonly List<KeyValuePair<string, Action<NSObservedChange>>> observers = new List<KeyValuePair<string, Action<NSObservedChange>>>();

		public NSObject()
		{
			// Handle is a process-wide counter starting at 1, unlike Xamarin.iOS, where it
			// addresses the native Objective-C instance.
			Handle = (IntPtr) Interlocked.Increment(ref lastHandle);
		}

		public IntPtr Handle { get; private set; }

		/// <summary>
		/// Queues the action on the one main thread; actions run in the order queued.
		/// </summary>
		public void BeginInvokeOnMainThread(Action action)
		{
			MainThread.Queue.Add(action);
		}

		public void InvokeOnMainThread(Action action)
		{
			if (Thread.CurrentThread == MainThread.Thread)
			{
				action();
				return;
			}
			using (var done = new ManualResetEventSlim())
			{
				BeginInvokeOnMainThread(() =>
				{
					action();
					done.Set();
				});
				done.Wait();
			}
		}

		/// <summary>
		/// An object answers a selector when the app's own class declares the property it names,
		/// as an exported member of the app's class does.
		/// </summary>
		public virtual bool RespondsToSelector(Selector sel)
		{
			// Unlike Xamarin.iOS, which asks the Objective-C runtime, this stub reflects on a
			// property named for the selector with its first letter upper-cased, e.g. "window"
			// finds Window.
			var property = GetType().GetProperty(char.ToUpperInvariant(sel.Name[0]) + sel.Name.Substring(1));
			return property != null && property.DeclaringType.Assembly != typeof(NSObject).Assembly;
		}

		/// <summary>
		/// Key-value observing: the observed setter calls back with the new value until the
		/// returned token is disposed.
		/// </summary>
		public IDisposable AddObserver(string key, NSKeyValueObservingOptions options, Action<NSObservedChange> observer)
		{
			var entry = new KeyValuePair<string, Action<NSObservedChange>>(key, observer);
			lock (observers)
			{
				observers.Add(entry);
			}
			return new Observation(() =>
			{
				lock (observers)
				{
					observers.Remove(entry);
				}
			});
		}

		internal void DidChangeValue(string key, NSObject newValue)
		{
			List<KeyValuePair<string, Action<NSObservedChange>>> current;
			lock (observers)
			{
				current = observers.Where(o => o.Key == key).ToList();
			}
			foreach (var entry in current)
			{
				entry.Value(new NSObservedChange(newValue));
			}
		}

		public virtual void Dispose()
		{
		}

		private class Observation : IDisposable
		{
			private readonly Action remove;

			public Observation(Action remove)
			{
				this.remove = remove;
			}

			public void Dispose()
			{
				remove();
			}
		}
	}

	internal static class MainThread
	{
		internal static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
		/// <summary>
		/// Unlike iOS, where the main thread is the process's first thread, this is a separate
		/// background thread draining Queue, so the thread running Main is not it.
		/// </summary>
		internal static readonly Thread Thread = new Thread(() =>
		{
			foreach (var action in Queue.GetConsumingEnumerable())
			{
				action();
			}
		}) {IsBackground = true, Name = "Main thread"};

		static MainThread()
		{
			Thread.Start();
		}
	}

	[Flags]
	public enum NSKeyValueObservingOptions
	{
		New = 1
	}

	public class NSObservedChange
	{
		public NSObservedChange(NSObject newValue)
		{
			NewValue = newValue;
		}

		public NSObject NewValue { get; private set; }
	}

	public class NSString : NSObject
	{
		private readonly string value;

		public NSString(string value)
		{
			this.value = value;
		}

		public override string ToString()
		{
			return value;
		}
	}

	public class NSNumber : NSObject
	{
		private readonly long value;

		public NSNumber(long value)
		{
			this.value = value;
		}

		public NSNumber(bool value) : this(value ? 1 : 0)
		{
		}

		public bool BoolValue
		{
			get { return value != 0; }
		}

		public override string ToString()
		{
			return value.ToString();
		}
	}

	public class NSError : NSObject
	{
		public NSError(nint code, string description)
		{
			Code = code;
			Description = description;
		}

		public nint Code { get; private set; }
		public string Description { get; private set; }

		public override string ToString()
		{
			return "Error " + Code + ": " + Description;
		}
	}

	/// <summary>
	/// Bytes held in native memory, as NSData's are; an empty one has no buffer.
	/// </summary>
	public class NSData : NSObject
	{
		private NSData(byte[] bytes)
		{
			Length = (nuint) bytes.Length;
			if (bytes.Length > 0)
			{
				Bytes = Marshal.AllocHGlobal(bytes.Length);
				Marshal.Copy(bytes, 0, Bytes, bytes.Length);
			}
		}

		~NSData()
		{
			Dispose();
		}

		public static NSData FromArray(byte[] bytes)
		{
			return new NSData(bytes);
		}

		public IntPtr Bytes { get; private set; }
		public nuint Length { get; private set; }

		public override void Dispose()
		{
			if (Bytes != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(Bytes);
				Bytes = IntPtr.Zero;
			}
			GC.SuppressFinalize(this);
		}
	}

	public class NSUuid : NSObject
	{
		private readonly Guid guid = Guid.NewGuid();

		public string AsString()
		{
			return guid.ToString().ToUpperInvariant();
		}
	}

	/// <summary>
	/// The app's bundle: the folder the app runs from, with its XML Info.plist.
	/// </summary>
	public class NSBundle : NSObject
	{
		public static NSBundle MainBundle { get; } = new NSBundle();

		public NSObject ObjectForInfoDictionary(string key)
		{
			var path = Path.Combine(AppContext.BaseDirectory, "Info.plist");
			if (!File.Exists(path))
			{
				return null;
			}
			var keyElement = XDocument.Load(path).Root.Element("dict").Elements("key").FirstOrDefault(k => k.Value == key);
			var value = keyElement?.ElementsAfterSelf().First();
			switch (value?.Name.LocalName)
			{
				case "string":
					return new NSString(value.Value);
				case "integer":
					return new NSNumber(long.Parse(value.Value));
				case "true":
				case "false":
					return new NSNumber(value.Name.LocalName == "true");
				default:
					return null;
			}
		}
	}

	public class NSRunLoop : NSObject
	{
		public static NSRunLoop Main { get; } = new NSRunLoop();
	}

	public class NSNotification : NSObject
	{
		public NSNotification(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	/// <summary>
	/// Delivers a posted notification to its observers on the posting thread.
	/// </summary>
	public class NSNotificationCenter : NSObject
	{
		private readonly List<KeyValuePair<string, Action<NSNotification>>> observers = new List<KeyValuePair<string, Action<NSNotification>>>();

		public static NSNotificationCenter DefaultCenter { get; } = new NSNotificationCenter();

		public NSObject AddObserver(NSString aName, Action<NSNotification> notify)
		{
			lock (observers)
			{
				observers.Add(new KeyValuePair<string, Action<NSNotification>>(aName.ToString(), notify));
			}
			// The returned object is not linked to the stored entry, unlike Xamarin.iOS's token
			// for RemoveObserver, so disposing it leaves the observer registered.
			return new NSObject();
		}

		public void PostNotificationName(string aName, NSObject anObject)
		{
			List<Action<NSNotification>> current;
			lock (observers)
			{
				current = observers.Where(o => o.Key == aName).Select(o => o.Value).ToList();
			}
			var notification = new NSNotification(aName);
			foreach (var notify in current)
			{
				notify(notification);
			}
		}
	}
}
