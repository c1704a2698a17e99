// Stand-in for iOS's UIKit: the application, its delegate and window, the view controllers that
// the observers follow, the screen and the device, with the setters a host uses to drive them.
// Not a rebuild of UIKit: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;

namespace UIKit
{
	public class UIApplication : NSObject
	{
		public static UIApplication SharedApplication { get; } = new UIApplication();

		public static NSString DidEnterBackgroundNotification { get; } = new NSString("UIApplicationDidEnterBackgroundNotification");
		public static NSString WillEnterForegroundNotification { get; } = new NSString("UIApplicationWillEnterForegroundNotification");
		public static NSString WillTerminateNotification { get; } = new NSString("UIApplicationWillTerminateNotification");

		public IUIApplicationDelegate Delegate { get; set; }
	}

	public interface IUIApplicationDelegate
	{
	}

	/// <summary>
	/// An app's delegate answers the "window" selector when its class overrides Window.
	/// </summary>
	public class UIApplicationDelegate : NSObject, IUIApplicationDelegate
	{
		public virtual UIWindow Window { get; set; }
	}

	public static class UIApplicationDelegate_Extensions
	{
		public static UIWindow GetWindow(this IUIApplicationDelegate This)
		{
			return ((UIApplicationDelegate) This).Window;
		}
	}

	public class UIWindow : NSObject
	{
		private UIViewController rootViewController;

		public UIViewController RootViewController
		{
			get { return rootViewController; }
			set
			{
				rootViewController = value;
				DidChangeValue("rootViewController", value);
			}
		}
	}

	public class UIViewController : NSObject
	{
		public string Title { get; set; }
		public string NibName { get; set; }
	}

	public class UITabBarController : UIViewController
	{
		private UIViewController[] viewControllers = new UIViewController[0];
		private UIViewController selectedViewController;

		/// <summary>
		/// Setting the tabs selects the first one where the selection is not among them.
		/// </summary>
		public UIViewController[] ViewControllers
		{
			get { return viewControllers; }
			set
			{
				viewControllers = value;
				if (!value.Contains(selectedViewController))
				{
					SelectedViewController = value.FirstOrDefault();
				}
			}
		}

		public UIViewController SelectedViewController
		{
			get { return selectedViewController; }
			set
			{
				selectedViewController = value;
				DidChangeValue("selectedViewController", value);
			}
		}
	}

	public class UINavigationController : UIViewController
	{
		private readonly List<UIViewController> stack = new List<UIViewController>();

		public UINavigationController(UIViewController rootViewController)
		{
			stack.Add(rootViewController);
		}

		public UIViewController VisibleViewController
		{
			get { return stack.LastOrDefault(); }
		}

		public void PushViewController(UIViewController viewController, bool animated)
		{
			stack.Add(viewController);
			DidChangeValue("visibleViewController", viewController);
		}
	}

	public class UISplitViewController : UIViewController
	{
		public UIViewController[] ViewControllers { get; set; } = new UIViewController[0];
	}

	public class UIPageViewController : UIViewController
	{
	}

	/// <summary>
	/// The stand-in device's screen, in points.
	/// </summary>
	public class UIScreen : NSObject
	{
		public static UIScreen MainScreen { get; } = new UIScreen();

		public CGRect Bounds
		{
			get { return new CGRect(0, 0, 390, 844); }
		}
	}

	public class UIDevice : NSObject
	{
		public static UIDevice CurrentDevice { get; } = new UIDevice();

		public NSUuid IdentifierForVendor { get; } = new NSUuid();
	}
}
