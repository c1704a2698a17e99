/*
 * Puts System.Diagnostics.Stopwatch behind IStopwatch. Each instance owns one stopwatch, so Start
 * after Stop resumes the count instead of resetting it.
 */
using System.Diagnostics;

namespace Xamarin.InsightsCore
{
	internal interface IStopwatch
	{
		void Start();
		void Stop();
		long ElapsedMilliseconds { get; }
	}

	internal class PlatformStopWatch : IStopwatch
	{
		private readonly Stopwatch stopwatch = new Stopwatch();

		public void Start()
		{
			stopwatch.Start();
		}

		public void Stop()
		{
			stopwatch.Stop();
		}

		public long ElapsedMilliseconds
		{
			get { return stopwatch.ElapsedMilliseconds; }
		}
	}
}
