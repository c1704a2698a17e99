/*
 * Watches a window's rootViewController through key-value observing and keeps one factory-built
 * child observer for the current root. A change of root rebuilds the child and raises
 * ViewControllerChanged with the new root. Changes the child raises are forwarded unchanged, so
 * events from the whole tree reach this observer's subscribers.
 */
using System;
using System.Threading;
using Foundation;
using UIKit;

namespace Xamarin.InsightsCore
{
	internal class UIWindowObserver : IUIObserver {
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
		private readonly UIWindow uiWindow;

		public bool hasChildren {
			get {
				return true;
			}
		}
			
		public UIViewController CurrentView {
			get {
				return uiWindow.RootViewController;
			}
		}

		private IUIObserver childObserver;
		public IUIObserver CurrentUIObserver {
			get {
				return childObserver;
			}
		}

		public UIWindowObserver(ref UIWindow uiWindow) {
			this.uiWindow = uiWindow;
			observer = uiWindow.AddObserver("rootViewController", NSKeyValueObservingOptions.New, OnRootViewControllerChanged);
			// Called even when the root is null, since the factory then returns a leaf observer.
			// childObserver is therefore never null after construction, which Dispose relies on.
			HookUpChildViewChangeEvent (uiWindow.RootViewController);
		}

		private void OnRootViewControllerChanged (NSObservedChange change) {
			var uiViewController = change.NewValue as UIViewController;
			// Rewiring comes before raising, so subscribers already see the new subtree.
			HookUpChildViewChangeEvent (uiViewController);
			OnViewChanged(uiViewController);
		}

		private void HookUpChildViewChangeEvent(UIViewController viewController) {
			if (childObserver != null && childObserver.hasChildren) {
				childObserver.ViewControllerChanged -= ChildObserverViewControllerChanged;
			}
			childObserver = UIObserverFactory.GetObserverForUIViewController(viewController);
			if (childObserver.hasChildren) {
				childObserver.ViewControllerChanged += ChildObserverViewControllerChanged;
			}
		}

		private void ChildObserverViewControllerChanged(Object sender, UIViewController uiViewController)
		{
			OnViewChanged(uiViewController);
		}

		public void Dispose()
		{
			// Stopping root observation first means a root change can no longer rebuild the child
			// during teardown.
			observer.Dispose();

			// Only observers with children were subscribed, so only they are unsubscribed before
			// the child is disposed.
			if (childObserver.hasChildren) {
				childObserver.ViewControllerChanged -= ChildObserverViewControllerChanged;
			}
			childObserver.Dispose();
		}

		protected virtual void OnViewChanged (UIViewController view) {
			var handler = viewControllerChanged;
			if (handler != null)
				handler (this, view);
		}
	}
}
