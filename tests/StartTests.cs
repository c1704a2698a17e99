/*
 * Checks that Ready raises exactly one network change and one X-Startup-Timing track event, whose
 * duration text parses with the invariant culture and falls between 1 and 600000.
 */
using System.Globalization;
using Xamarin.InsightsCore;
using Xunit;

namespace Tests
{
	public class StartTests
	{
		[Fact]
		public void ReadyReportsTheNetworkAndTheStartupTiming()
		{
			var services = Host.Start();
			var networks = Host.Collect<FuzzyNetworkChangeEventArgs>(out var onNetwork);
			var tracks = Host.Collect<PortableTrackEventArgs>(out var onTrack);
			services.NetworkChanged += onNetwork;
			services.TrackEvent += onTrack;

			services.Ready();

			Assert.Single(networks);
			var timing = Assert.Single(tracks);
			Assert.Equal("X-Startup-Timing", timing.Id);
			var duration = double.Parse(timing.Data["X-Xamarin-Duration"], CultureInfo.InvariantCulture);
			Assert.InRange(duration, 1, 600000);
		}
	}
}
