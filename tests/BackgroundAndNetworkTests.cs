/*
 * Drives PlatformServices with posted app-lifecycle notifications and a direct reachability
 * callback, then checks the raised events against the state queries. Each event is caught in a
 * list by a handler from Host.Collect, subscribed after Host.Start. The assertions come straight
 * after each trigger, so they depend on the handlers running before the trigger call returns.
 */
using System;
using Foundation;
using UIKit;
using Xamarin.InsightsCore;
using Xunit;

namespace Tests
{
	public class BackgroundAndNetworkTests
	{
		/// <summary>
		/// Posts by name with a null object through the default center, where the services'
		/// observers pick it up.
		/// </summary>
		private static void Post(NSString name)
		{
			NSNotificationCenter.DefaultCenter.PostNotificationName(name.ToString(), null);
		}

		[Fact]
		public void BackgroundForegroundAndTerminateNotificationsAreRaised()
		{
			var services = Host.Start();
			var changes = Host.Collect<BackgroundedChangedEventArgs>(out var onChange);
			var terminating = Host.Collect<EventArgs>(out var onTerminating);
			services.BackgroundStateChange += onChange;
			services.Terminating += onTerminating;

			Post(UIApplication.DidEnterBackgroundNotification);
			// The event, the IsBackgrounded query and the app state must all agree right after the
			// background notification.
			Assert.True(Assert.Single(changes).Backgrounded);
			Assert.True(services.IsBackgrounded());
			Assert.True(services.GetAppState().Result.Backgrounded);

			Post(UIApplication.WillEnterForegroundNotification);
			Assert.False(changes[1].Backgrounded);
			Assert.False(services.GetAppStateBlocking().Backgrounded);
			// Going to the background and back must not count as terminating.
			Assert.Empty(terminating);

			Post(UIApplication.WillTerminateNotification);
			Assert.Single(terminating);
			// Termination raises Terminating but adds no third background change.
			Assert.Equal(2, changes.Count);
		}

		[Fact]
		public void ReadyAndEachNetworkChangeRaiseNetworkChanged()
		{
			var services = Host.Start();
			var networks = Host.Collect<FuzzyNetworkChangeEventArgs>(out var onNetwork);
			services.NetworkChanged += onNetwork;

			// Ready raises the first NetworkChanged, with no detailed state; the direct callback
			// with a null sender raises the second.
			services.Ready();
			Reachability.OnNetworkChanged(null, EventArgs.Empty);

			Assert.Equal(2, networks.Count);
			Assert.Null(networks[0].DetailedState);
			// The detailed state is the text of a NetworkStatus member; ReachableViaWiFiNetwork
			// maps to Wifi, ReachableViaCarrierDataNetwork to Cellular, anything else to None.
			var detailed = Enum.Parse<NetworkStatus>(networks[1].DetailedState);
			var coarse = detailed == NetworkStatus.ReachableViaWiFiNetwork ? FuzzyNetworkState.Wifi
				: detailed == NetworkStatus.ReachableViaCarrierDataNetwork ? FuzzyNetworkState.Cellular : FuzzyNetworkState.None;
			Assert.Equal(coarse, networks[1].State);
			// Nothing changed the network between the two events, so both report the same coarse
			// state.
			Assert.Equal(networks[0].State, networks[1].State);
		}
	}
}
