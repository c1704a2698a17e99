using System.Collections.Generic;
using System.Threading;
using Example;
using UIKit;
using Xamarin.InsightsCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Starts PlatformServices as the example does, in the example's sandbox.
	/// </summary>
	internal static class Host
	{
		public static PlatformServices Start(UIWindow window = null)
		{
			Program.LaySandbox();
			Program.WriteInfoPlist("");
			return Program.Start(window ?? new UIWindow());
		}

		/// <summary>
		/// Waits until UI tracking, set up five seconds after it was asked for on the main thread,
		/// has begun.
		/// </summary>
		public static void WaitForUITracking(UIWindow window)
		{
			Thread.Sleep(6000);
			window.InvokeOnMainThread(() => { });
		}

		public static List<T> Collect<T>(out System.EventHandler<T> handler)
		{
			var list = new List<T>();
			handler = (sender, e) => list.Add(e);
			return list;
		}
	}
}
