/*
 * Registers with the default notification center in its constructor and turns the background and
 * foreground notifications into IsBackgrounded plus a BackgroundedChanged event, and the terminate
 * notification into Terminating. Handlers run on whatever thread posts the notification. The
 * tokens AddObserver returns are not kept.
 */
using System;
using Foundation;
using UIKit;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Follows UIApplication's background, foreground and terminate notifications.
	/// </summary>
	internal class BackgroundObserver
	{
		public event EventHandler<BackgroundedChangedEventArgs> BackgroundedChanged;
		public event EventHandler<EventArgs> Terminating;

		public bool IsBackgrounded { get; private set; }

		public BackgroundObserver()
		{
			var center = NSNotificationCenter.DefaultCenter;
			center.AddObserver(UIApplication.DidEnterBackgroundNotification, notification => SetBackgrounded(true));
			center.AddObserver(UIApplication.WillEnterForegroundNotification, notification => SetBackgrounded(false));
			center.AddObserver(UIApplication.WillTerminateNotification, notification => Terminating?.Invoke(this, EventArgs.Empty));
		}

		private void SetBackgrounded(bool backgrounded)
		{
			// The state is stored before the event is raised, so a handler that reads
			// IsBackgrounded sees the new value.
			IsBackgrounded = backgrounded;
			BackgroundedChanged?.Invoke(this, new BackgroundedChangedEventArgs(backgrounded));
		}
	}
}
