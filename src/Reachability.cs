/*
 * Derives connectivity from the machine's network interfaces and relays system network changes.
 * The static constructor hooks both NetworkChange events on first use of the class and forwards
 * each one as ReachabilityChanged with a null sender. The status counts interfaces that are up,
 * leaving out loopback and tunnel. No such interface gives NotReachable, all of them carrier gives
 * carrier, and any other mix gives Wi-Fi.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Xamarin.InsightsCore
{
	internal enum NetworkStatus
	{
		NotReachable,
		ReachableViaCarrierDataNetwork,
		ReachableViaWiFiNetwork
	}

	/// <summary>
	/// Tells how the device reaches the network, from the interfaces that are up, and raises
	/// ReachabilityChanged when the machine's addresses or availability change.
	/// </summary>
	internal static class Reachability
	{
		public static event EventHandler ReachabilityChanged;

		/// <summary>
		/// Runs before the first use of any member, including subscribing to ReachabilityChanged,
		/// so relaying starts only once the class is touched.
		/// </summary>
		static Reachability()
		{
			NetworkChange.NetworkAddressChanged += OnNetworkChanged;
			NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
		}

		internal static void OnNetworkChanged(object sender, EventArgs eventArgs)
		{
			ReachabilityChanged?.Invoke(null, EventArgs.Empty);
		}

		public static NetworkStatus InternetConnectionStatus()
		{
			var up = NetworkInterface.GetAllNetworkInterfaces()
				.Where(i => i.OperationalStatus == OperationalStatus.Up
					&& i.NetworkInterfaceType != NetworkInterfaceType.Loopback
					&& i.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
				.ToList();
			if (up.Count == 0)
			{
				return NetworkStatus.NotReachable;
			}

			// One PPP link and one Ethernet link up: not all are carrier, so the result is Wi-Fi.
			// Ethernet alone also counts as Wi-Fi.
			return up.All(IsCarrier) ? NetworkStatus.ReachableViaCarrierDataNetwork : NetworkStatus.ReachableViaWiFiNetwork;
		}

		private static bool IsCarrier(NetworkInterface networkInterface)
		{
			switch (networkInterface.NetworkInterfaceType)
			{
				case NetworkInterfaceType.Wwanpp:
				case NetworkInterfaceType.Wwanpp2:
				// PPP links count as carrier data along with the two WWAN types.
				case NetworkInterfaceType.Ppp:
					return true;
				default:
					return false;
			}
		}
	}
}
