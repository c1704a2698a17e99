/*
 * Observes the detail side of a split view controller. The controller at index 1 becomes
 * CurrentView, and a factory-made child observer for it forwards its own changes as
 * ViewControllerChanged. The child is chosen once, in the constructor, and nothing here replaces
 * it later. It therefore tracks changes inside that detail controller only.
 */
using System;
using System.Threading;
using Foundation;
using UIKit;

namespace Xamarin.InsightsCore
{
	internal class UISplitViewControllerObserver : IUIObserver {
		private EventHandler<UIViewController> viewControllerChanged;
		public event EventHandler<UIViewController> ViewControllerChanged
		{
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
		private readonly UISplitViewController controller;

		public bool hasChildren {
			get {
				return true;
			}
		}

		public UIViewController CurrentView {
			get {
				// Example: with two controllers, master at 0 and detail at 1, the detail is
				// returned. With only one, null is returned and no child observer is created.
				if (controller.ViewControllers.Length > 1)
					return controller.ViewControllers[1];
				return null;
			}
		}

		private IUIObserver childObserver;
		public IUIObserver CurrentUIObserver {
			get {
				return childObserver;
			}
		}

		public UISplitViewControllerObserver(ref UISplitViewController controller) {
			this.controller = controller;
			// CurrentView is read from the controller's array each time, so the property follows
			// the current array while childObserver stays fixed.
			if (CurrentView != null) 
				HookUpChildViewChangeEvent(CurrentView);
		}

		private void HookUpChildViewChangeEvent(UIViewController viewController) {
			// Mirrors the subscribe condition: only observers with children were subscribed.
			if (childObserver != null && childObserver.hasChildren) {
				childObserver.ViewControllerChanged -= ChildObserverViewControllerChanged;
			}
			childObserver = UIObserverFactory.GetObserverForUIViewController(viewController);
			if (childObserver.hasChildren) {
				childObserver.ViewControllerChanged += ChildObserverViewControllerChanged;
			}
		}

		/// <summary>
		/// Forwards a change from the detail subtree, with this observer as the sender.
		/// </summary>
		private void ChildObserverViewControllerChanged(Object sender, UIViewController uiViewController)
		{
			OnViewChanged(uiViewController);
		}

		public void Dispose()
		{
			if (observer != null)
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
