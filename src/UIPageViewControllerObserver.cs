/*
 * Wraps a page view controller as a leaf of the observer tree. It reports the page view controller
 * itself as the current view and does not watch its pages.
 */
using System;
using System.Threading;
using UIKit;

namespace Xamarin.InsightsCore
{
	internal class UIPageViewControllerObserver : IUIObserver {

		private EventHandler<UIViewController> viewControllerChanged;
		public event EventHandler<UIViewController> ViewControllerChanged {
			add { 
				EventHandler<UIViewController> original;
				EventHandler<UIViewController> current = viewControllerChanged;
				do {
					original = current;
					EventHandler<UIViewController> replacement = (EventHandler<UIViewController>)Delegate.Combine (original, value);
					current = Interlocked.CompareExchange (ref viewControllerChanged, replacement, original);
				}
				while (current != original);
			}
			remove { 
				EventHandler<UIViewController> original;
				EventHandler<UIViewController> current = viewControllerChanged;
				do {
					original = current;
					EventHandler<UIViewController> replacement = (EventHandler<UIViewController>)Delegate.Remove (original, value);
					current = Interlocked.CompareExchange (ref viewControllerChanged, replacement, original);
				}
				while (current != original);
			}
		}

		private readonly UIPageViewController controller;

		/// <summary>
		/// False tells parent observers not to subscribe to this observer's event.
		/// </summary>
		public bool hasChildren {
			get {
				return false;
			}
		}

		public UIViewController CurrentView {
			get {
				// The container itself is returned, not the page being shown.
				return controller;
			}
		}

		public IUIObserver CurrentUIObserver {
			get {
				return null;
			}
		}

		public UIPageViewControllerObserver(ref UIPageViewController controller) {
			this.controller = controller;
		}

		/// <summary>
		/// Nothing is registered in the constructor, so there is nothing to release.
		/// </summary>
		public void Dispose()
		{
		}

		/// <summary>
		/// Raises the event to a snapshot of the handler list taken in a single read.
		/// </summary>
		protected virtual void OnViewChanged (UIViewController view) {
			var handler = viewControllerChanged;
			if (handler != null)
				handler (this, view);
		}
	}
}
