/*
 * Roots the observer tree at the app delegate's window. Five seconds after construction, on the
 * main thread, it checks the delegate, takes its window and wraps it in a UIWindowObserver. It
 * then relays every change that observer raises through its own ViewControllerChanged. Until that
 * setup completes, or if any check fails, CurrentUIObserver and CurrentView are null and no events
 * fire.
 */
using System;
using Foundation;
using System.Threading.Tasks;
using UIKit;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// This uses key-value observing to observe UIViewController changes in a storyboard ios application
	/// </summary>
	internal class UIObserver : IUIObserver {
		private IUIObserver uiWindowObserver;

		public UIObserver() {
			// The Task.Delay continuation runs on a pool thread, so the setup is posted to the
			// main run loop, where UIKit objects are meant to be used.
			Task.Delay(5000).ContinueWith( task => {
				InvokeOnUIThread(ObserveStoryBoardUI);
			});
		}

		private void ObserveStoryBoardUI()
		{
			if (UIApplication.SharedApplication == null || UIApplication.SharedApplication.Delegate == null) {
				Device.PlatformServices.LogWarning ("AppDelegate is not valid, UI tracking with not be observed");
				return;
			}

			var appDelegate = UIApplication.SharedApplication.Delegate;
			// Checking the selector first means GetWindow is only called on a delegate that
			// implements window.
			if (!((NSObject)appDelegate).RespondsToSelector(new ObjCRuntime.Selector("window"))) {
				Device.PlatformServices.LogWarning ("AppDelegate does not have a Window, UI tracking will not be observed");
				return;
			}

			var appWindow = appDelegate.GetWindow();
			if (appWindow == null)
			{
				Device.PlatformServices.LogWarning ("AppDelegate::AppWindow is nil, UI tracking will not be observed");
				return;
			}

			uiWindowObserver = new UIWindowObserver (ref appWindow);
			uiWindowObserver.ViewControllerChanged += UIWindowObserverOnViewControllerChanged;
		}

		private void UIWindowObserverOnViewControllerChanged(Object sender, UIViewController uiViewController)
		{
			OnViewChanged(uiViewController);
		}

		private void InvokeOnUIThread (Action action) {
			NSRunLoop.Main.BeginInvokeOnMainThread (action);
		}
		public void Dispose()
		{
			// uiWindowObserver stays null until ObserveStoryBoardUI succeeds, so disposing earlier
			// does nothing.
			if (uiWindowObserver != null) {
				uiWindowObserver.ViewControllerChanged -= UIWindowObserverOnViewControllerChanged;
				uiWindowObserver.Dispose();
			}
		}

		private EventHandler<UIViewController> viewControllerChanged;
		public event EventHandler<UIViewController> ViewControllerChanged
		{
			// Subscribers are added and removed with a compare-and-swap retry loop, so concurrent
			// subscriptions are not lost.
			add
			{
				EventHandler<UIViewController> original;
				EventHandler<UIViewController> current = viewControllerChanged;
				do
				{
					original = current;
					EventHandler<UIViewController> replacement = (EventHandler<UIViewController>)Delegate.Combine(original, value);
					current = System.Threading.Interlocked.CompareExchange(ref viewControllerChanged, replacement, original);
				} while (current != original);
			}
			remove
			{
				EventHandler<UIViewController> original;
				EventHandler<UIViewController> current = viewControllerChanged;
				do
				{
					original = current;
					EventHandler<UIViewController> replacement = (EventHandler<UIViewController>)Delegate.Remove(original, value);
					current = System.Threading.Interlocked.CompareExchange(ref viewControllerChanged, replacement, original);
				} while (current != original);
			}
		}

		public bool hasChildren {
			get {
				return true;
			}
		}

		/// <summary>
		/// Walks the CurrentUIObserver chain down to the deepest observer and returns that
		/// observer's view, or null before tracking has begun.
		/// </summary>
		public UIViewController CurrentView {
			get {
				// Example: the window root is a tab bar whose selected tab is a navigation
				// controller. The walk goes window observer, tab observer, navigation observer,
				// and stops there because that observer's CurrentUIObserver is null. It returns
				// the visible controller.
				var currentObserver = CurrentUIObserver;
				if (currentObserver == null)
					return null;
				while (currentObserver.CurrentUIObserver != null) {
					currentObserver = currentObserver.CurrentUIObserver;
				}
				return currentObserver.CurrentView;
			}
		}

		public IUIObserver CurrentUIObserver {
			get {
				return uiWindowObserver;
			}
		}

		protected virtual void OnViewChanged (UIViewController view) {
			var handler = viewControllerChanged;
			if (handler != null)
				handler (this, view);
		}
	}
}
