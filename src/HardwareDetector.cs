/*
 * Builds network and device facts on demand. Reachability's status is folded into
 * FuzzyNetworkState, with Wi-Fi and carrier mapped directly and anything else giving None. Every
 * property read queries anew and returns a new object, filled from MemoryHelper and SysCtl.
 */
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	internal static class HardwareDetector
	{
		public static FuzzyNetworkState FuzzyNetworkState
		{
			get
			{
				switch (Reachability.InternetConnectionStatus())
				{
					case NetworkStatus.ReachableViaWiFiNetwork:
						return FuzzyNetworkState.Wifi;
					case NetworkStatus.ReachableViaCarrierDataNetwork:
						return FuzzyNetworkState.Cellular;
					// Covers NotReachable.
					default:
						return FuzzyNetworkState.None;
				}
			}
		}

		public static string detailedNetworkState()
		{
			// The enum member's name, e.g. "ReachableViaWiFiNetwork".
			return Reachability.InternetConnectionStatus().ToString();
		}

		public static DeviceState DeviceState
		{
			get { return new DeviceState {FreeMemory = MemoryHelper.GetFreeMemory()}; }
		}

		/// <summary>
		/// A new object each call, so the caller may set its Resolution.
		/// </summary>
		public static DeviceInfoData DeviceInfoData
		{
			get
			{
				return new DeviceInfoData
				{
					Model = SysCtl.ByNameAsString("hw.machine"),
					ProcessorCount = SysCtl.ByNameAsInt("hw.ncpu")
				};
			}
		}
	}
}
