/*
 * Tracks a tab bar controller's selected tab through key-value observing. It raises
 * ViewControllerChanged when the selection changes, or when the observer built for the selected
 * tab reports a change of its own. Each selection replaces childObserver with a factory-made
 * observer for the new tab. Nested containers, such as a navigation stack inside a tab, therefore
 * forward their changes up through this object.
 */
using System;
using System.Threading;
using Foundation;
using UIKit;

namespace Xamarin.InsightsCore
{
	internal class TabBarControllerObserver : IUIObserver {
		private EventHandler<UIViewController> viewControllerChanged;
		public event EventHandler<UIViewController> ViewControllerChanged
		{
			// Lock-free subscription: it combines into a new delegate and swaps it in with
			// CompareExchange. If another thread changed the field between the read and the swap,
			// it retries.
			add
			{
				EventHandler<UIViewController> original;
				EventHandler<UIViewController> current = viewControllerChanged;
				do
				{
					original = current;
					EventHandler<UIViewController> replacement = (EventHandler<UIViewController>)Delegate.Combine(original, value);
					current = Interlocked.CompareExchange(ref viewControllerChanged, replacement, original);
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
					current = Interlocked.CompareExchange(ref viewControllerChanged, replacement, original);
				} while (current != original);
			}
		}

		private readonly IDisposable observer;
		private readonly UITabBarController controller;

		public bool hasChildren {
			get {
				return true;
			}
		}

		public UIViewController CurrentView {
			get {
				return controller.SelectedViewController;
			}
		}

		private IUIObserver childObserver;
		public IUIObserver CurrentUIObserver {
			get {
				return childObserver;
			}
		}

		public TabBarControllerObserver(ref UITabBarController controller) {
			this.controller = controller;
			observer = controller.AddObserver("selectedViewController", NSKeyValueObservingOptions.New, OnSelectedViewControllerChanged);
			// With no tab selected yet, childObserver stays null until the first KVO change
			// arrives.
			if (controller.SelectedViewController != null)
				HookUpChildViewChangeEvent(controller.SelectedViewController);
		}

		private void OnSelectedViewControllerChanged (NSObservedChange change) {
			var uiViewController = change.NewValue as UIViewController;
			// The child is rewired before the event fires, so handlers that read CurrentUIObserver
			// already see the new tab's observer.
			HookUpChildViewChangeEvent(uiViewController);
			OnViewChanged(uiViewController);
		}

		private void HookUpChildViewChangeEvent(UIViewController viewController) {
			// Unsubscribes only when hasChildren is true, matching the condition under which the
			// child was subscribed.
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
			observer.Dispose();

			if (childObserver != null && childObserver.hasChildren) {
				childObserver.ViewControllerChanged -= ChildObserverViewControllerChanged;
			}
		}

		protected virtual void OnViewChanged (UIViewController view) {
			var handler = viewControllerChanged;
			if (handler != null)
				handler (this, view);
		}
	}
}
