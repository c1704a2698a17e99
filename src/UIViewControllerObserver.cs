/*
 * Leaf of the observer tree for a plain view controller, or for a null one when a container has
 * nothing to show. It holds the controller it was given and watches nothing.
 */
using System;
using System.Threading;
using Foundation;
using UIKit;

namespace Xamarin.InsightsCore
{
	internal class UIViewControllerObserver : IUIObserver {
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

		/// <summary>
		/// False keeps parent containers from subscribing to this observer's event.
		/// </summary>
		public bool hasChildren {
			get {
				return false;
			}
		}

		public UIViewController CurrentView {
			// Set only in the constructor and may be null, in which case UIObserver.CurrentView
			// returns null.
			get; private set;
		}

		public IUIObserver CurrentUIObserver {
			get {
				// Null ends any walk down the CurrentUIObserver chain here.
				return null;
			}
		}

		public UIViewControllerObserver(ref UIViewController controller) {
			CurrentView = controller;
		}

		/// <summary>
		/// Empty because no key-value observation is registered.
		/// </summary>
		public void Dispose()
		{
		}

		protected virtual void OnViewChanged (UIViewController view) {
			var handler = viewControllerChanged;
			if (handler != null)
				handler (this, view);
		}
	}
}
