/*
 * Raises ViewControllerChanged with the new visible controller each time a navigation controller's
 * visibleViewController changes, watched through key-value observing. It creates no child
 * observers. A container pushed onto the stack is reported as a single controller and not observed
 * further.
 */
using System;
using System.Threading;
using Foundation;
using UIKit;

namespace Xamarin.InsightsCore
{
	internal class UINavigationControllerObserver : IUIObserver {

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

		private readonly IDisposable observer;
		private readonly UINavigationController controller;

		public bool hasChildren {
			get {
				return true;
			}
		}

		public UIViewController CurrentView {
			get {
				return controller.VisibleViewController;
			}
		}

		/// <summary>
		/// Returning null ends UIObserver's walk down the chain here, so VisibleViewController is
		/// what it reports.
		/// </summary>
		public IUIObserver CurrentUIObserver {
			get {
				return null;
			}
		}

		public UINavigationControllerObserver(ref UINavigationController controller) {
			this.controller = controller;
			// NSKeyValueObservingOptions.New makes the new value available as change.NewValue. The
			// returned token is kept so Dispose can stop observing.
			observer = controller.AddObserver("visibleViewController", NSKeyValueObservingOptions.New, OnVisibleViewControllerChanged);
		}

		private void OnVisibleViewControllerChanged (NSObservedChange change) {
			// The as cast yields null when the new value is not a UIViewController, and that null
			// is passed on to handlers.
			var uiViewController = change.NewValue as UIViewController;
			OnViewChanged(uiViewController);
		}

		public void Dispose()
		{
			observer.Dispose();
		}

		protected virtual void OnViewChanged (UIViewController view) {
			var handler = viewControllerChanged;
			if (handler != null)
				handler (this, view);
		}
	}
}
