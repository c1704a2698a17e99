/*
 * Device info shapes; Resolution stays null until a caller sets it, since HardwareDetector does
 * not.
 */
namespace Xamarin.InsightsCore.Json
{
	internal class DeviceResolution
	{
		public float Width { get; set; }
		public float Height { get; set; }
	}

	internal class DeviceInfoData
	{
		public DeviceResolution Resolution { get; set; }
		public string Model { get; set; }
		public int ProcessorCount { get; set; }
	}
}
