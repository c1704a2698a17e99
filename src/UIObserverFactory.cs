/*
 * Picks the observer type for a view controller. Each recognised container gets an observer that
 * tracks its current child; anything else gets a leaf observer.
 */
using Foundation;
using UIKit;

namespace Xamarin.InsightsCore
{
	internal static class UIObserverFactory
	{
		public static IUIObserver GetObserverForUIViewController(UIViewController controller) {
			// Null still yields a leaf observer holding a null view, so callers never receive a
			// null observer.
			if (controller == null)
				return new UIViewControllerObserver(ref controller);

			if (controller is UITabBarController) {
				var tabBar = (UITabBarController)controller;
				return new TabBarControllerObserver(ref tabBar);
			}

			if (controller is UINavigationController) {
				var nav = (UINavigationController)controller;
				return new UINavigationControllerObserver(ref nav);
			}

			if (controller is UISplitViewController) {
				var split = (UISplitViewController)controller;
				return new UISplitViewControllerObserver(ref split);
			}

			if (controller is UIPageViewController) {
				var pageView = (UIPageViewController)controller;
				return new UIPageViewControllerObserver(ref pageView);
			}

			return new UIViewControllerObserver(ref controller);
		}
	}
}
