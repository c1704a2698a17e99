/*
 * State holders the platform side fills in; unset fields keep false, 0 and null.
 */
namespace Xamarin.InsightsCore.States
{
	internal class AppState
	{
		public bool Backgrounded { get; set; }
		public long MemoryUse { get; set; }
		public string Orientation { get; set; }
	}

	internal class DeviceState
	{
		public long FreeMemory { get; set; }
	}
}
